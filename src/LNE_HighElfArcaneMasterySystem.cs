/*
 * Gives players of one race a spell kit through Harmony patches: a projectile that charges while
 * its key is held, a barrier that absorbs damage and can also cover nearby allies, a larger eitr
 * pool with cheaper eitr costs, and an Arcane Breakdown penalty when the pool runs dry. Each
 * Player.Update postfix runs the local player's input, HUD, charge state machine and periodic
 * cleanup. Static dictionaries keyed by player ID hold barrier and breakdown timers, and the
 * damage, eitr and death patches read them. Gameplay is resolved on the caster's client, which
 * then sends short string payloads through relay components so other clients can replay the
 * visuals. A boss tier of 0–8, built from the player's saved progress keys, indexes every per-tier
 * table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// All state here is static. Cooldowns, the charge phase and the HUD describe only the local
    /// player. The barrier and breakdown dictionaries can hold entries for any player ID that this
    /// client has applied them to.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_HighElfArcaneMasterySystem
    {
        private const string Version = "1.0.0-HIGH-ELF-ARCANE-MASTERY";
        /// <summary>
        /// Fallback identity for the race status effect. HasHighElfRace and the two race-stat
        /// lookups accept either the registered effect object or any effect whose name matches this
        /// string, ignoring case.
        /// </summary>
        private const string RaceEffectName = "SE_RaceHighElf";
        /// <summary>
        /// Compared through SameName, which strips a trailing "(Clone)" and ignores case, against
        /// two values: the equipped race item's drop prefab and the race string replicated in the
        /// player's ZDO.
        /// </summary>
        private const string RacePrefabName = "LNE_potionelf";

        /// <summary>
        /// Embedded icon file names. Each is resolved by LNE_EmbeddedIconLoader. The HUD code
        /// checks for a null sprite and falls back to plain coloured panels with outlines.
        /// </summary>
        private const string ProjectileIconFileName = "LNE_HighElfArcaneProjectileIcon_Framed.png";
        private const string BarrierIconFileName = "LNE_HighElfArcaneBarrierIcon_Framed.png";
        /// <summary>
        /// The self barrier and the ally barrier are two separate SE_Shield effects. Their hashes
        /// let the code tell them apart. Applying one always removes the other, so a player carries
        /// at most one native arcane shield.
        /// </summary>
        private const string BarrierStatusName = "SE_LNE_HighElfArcaneBarrier";
        private const string AllyBarrierStatusName = "SE_LNE_HighElfArcaneBarrierAlly";
        private const string PanelFrameFileName = "LNE_HighElfArcanePanelFrame_v4.png";
        private const string ArcaneBarFrameFileName = "LNE_HighElfArcaneBarFrame_v1.png";
        private const string BarFillFileName = "LNE_HighElfArcaneBarFill_v3.png";
        private const string ArcaneParticleFileName = "LNE_HighElfArcaneParticle_v2.png";

        /// <summary>
        /// These RPC names are handed out only through the Get...RpcName accessors. Every client
        /// must use the same names and the same payload layouts as the Serialize/TryDeserialize
        /// helpers further down.
        /// </summary>
        private const string RpcProjectileVisual = "LNE_HighElf_ProjectileVisual_V1";
        private const string RpcBarrier = "LNE_HighElf_Barrier_V1";
        private const string RpcBarrierBreak = "LNE_HighElf_BarrierBreak_V1";

        /// <summary>
        /// Key and range settings are read from config on every access, so changes apply at once.
        /// The ?? fallback covers config entries that have not been bound yet.
        /// </summary>
        private static KeyCode ProjectileKey => LNE_HighElfArcaneConfig.ProjectileKey?.Value ?? KeyCode.V;
        private static KeyCode BarrierKey => LNE_HighElfArcaneConfig.BarrierKey?.Value ?? KeyCode.H;
        private static float BossCreditRange => LNE_HighElfArcaneConfig.BossCreditRange?.Value ?? 100f;

        /// <summary>
        /// Every per-tier table has nine entries, for tiers 0–8 as returned by GetBossTier. Each
        /// entry is passed to LNE_HighElfArcaneConfig.TierValue as the default for that tier index.
        /// </summary>
        private static readonly float[] ReserveByTier =
            { 25f, 28f, 31f, 34f, 37f, 40f, 43f, 47.9f, 50f };
        /// <summary>
        /// These values are added to 1 to form a cost factor. For example, -0.10 gives a factor of
        /// 0.90, so a 12-eitr raw cost is treated as 10.8. -0.20 gives 0.80.
        /// </summary>
        private static readonly float[] EitrCostModifierByTier =
            { -0.10f, -0.1125f, -0.1250f, -0.1375f, -0.1500f, -0.1625f, -0.1750f, -0.1925f, -0.2000f };
        /// <summary>
        /// Barrier absorb capacity in damage points, by tier. The ally version multiplies the entry
        /// by AllyDurabilityMultiplier, so the tier 5 entry of 215 becomes 139.75 with the default
        /// 0.65.
        /// </summary>
        private static readonly float[] BarrierDurabilityByTier =
            { 60f, 80f, 110f, 145f, 180f, 215f, 250f, 306f, 330f };

        private static float ProjectileBaseEitrCost => LNE_HighElfArcaneConfig.ProjectileCost?.Value ?? 12f;
        private static float ProjectileCooldown => LNE_HighElfArcaneConfig.ProjectileCooldown?.Value ?? 3f;
        private static float ProjectileLifetime => LNE_HighElfArcaneConfig.ProjectileLifetime?.Value ?? 4.25f;
        /// <summary>
        /// Both unlock thresholds are compared with GetBossTier. Barrier duration grows only with
        /// the tiers above BarrierRequiredBossTier, not with the raw tier.
        /// </summary>
        private static int BarrierRequiredBossTier => LNE_HighElfArcaneConfig.BarrierUnlockTier?.Value ?? 2;
        private static int SharedBarrierRequiredBossTier => LNE_HighElfArcaneConfig.SharedBarrierUnlockTier?.Value ?? 5;
        private static float BarrierCastEitrCost => LNE_HighElfArcaneConfig.BarrierCost?.Value ?? 24f;
        private static float BarrierCooldown => LNE_HighElfArcaneConfig.BarrierCooldown?.Value ?? 24f;
        /// <summary>
        /// Duration is BarrierDurationBase plus BarrierDurationPerBoss for each tier above the
        /// unlock, clamped to BarrierDurationMaximum. With defaults 60/20/180 and unlock tier 2,
        /// tier 5 gives 60 + 3×20 = 120 s, and tier 8 reaches the 180 s cap.
        /// </summary>
        private static float BarrierDurationBase => LNE_HighElfArcaneConfig.BarrierDurationBase?.Value ?? 60f;
        private static float BarrierDurationPerBoss => LNE_HighElfArcaneConfig.BarrierDurationPerBoss?.Value ?? 20f;
        private static float BarrierDurationMaximum => LNE_HighElfArcaneConfig.BarrierDurationMaximum?.Value ?? 180f;
        private static float BarrierShareRadius => LNE_HighElfArcaneConfig.BarrierShareRadius?.Value ?? 8f;
        private static float AllyDurabilityMultiplier => LNE_HighElfArcaneConfig.AllyDurabilityMultiplier?.Value ?? 0.65f;
        /// <summary>
        /// Used only in the manual absorb path of CharacterDamageBarrierPatch. An ally barrier
        /// takes this fraction of each hit (20% by default) out of its durability and removes that
        /// share from the hit. A self barrier takes the whole hit.
        /// </summary>
        private static float AllyBarrierReduction => LNE_HighElfArcaneConfig.AllyDamageReduction?.Value ?? 0.2f;
        private static float ArcaneBreakdownDuration => LNE_HighElfArcaneConfig.BreakdownDuration?.Value ?? 4f;
        /// <summary>
        /// While a breakdown is active, every hit on the High Elf is scaled by this multiplier
        /// before any manual barrier math runs. The default 1.1 means 10% more damage taken.
        /// </summary>
        private static float ArcaneBreakdownDamageTakenMultiplier => LNE_HighElfArcaneConfig.BreakdownDamageMultiplier?.Value ?? 1.1f;
        /// <summary>
        /// Stable hashes of the status names, computed once. Every call that adds, finds or removes
        /// a native shield on a player uses them.
        /// </summary>
        private static readonly int BarrierStatusHash = StringExtensionMethods.GetStableHashCode(BarrierStatusName);
        private static readonly int AllyBarrierStatusHash = StringExtensionMethods.GetStableHashCode(AllyBarrierStatusName);
        /// <summary>
        /// SE_Shield templates returned by the factory. They are re-registered on each ObjectDB
        /// Awake/CopyOtherDB and again before every native barrier is applied.
        /// </summary>
        private static SE_Shield _arcaneBarrierStatus;
        private static SE_Shield _allyBarrierStatus;

        /// <summary>
        /// Cooldown end times in Time.time seconds, tracked for the local player only. The
        /// OnSpawned patch resets them to zero so a respawn starts with both abilities ready.
        /// </summary>
        private static float _projectileCooldownUntil;
        private static float _barrierCooldownUntil;
        /// <summary>
        /// Throttle timestamps. Expired-state cleanup runs at most every 0.5 s and the HUD refresh
        /// at most every 0.1 s.
        /// </summary>
        private static float _nextCleanup;
        private static float _nextHudUpdate;

        /// <summary>
        /// HUD elements created once by EnsureArcaneHud under Hud.instance. If a lookup fails, a
        /// field stays null, and the setters all check for null before use.
        /// </summary>
        private static GameObject _arcaneHudRoot;
        private static Image _arcaneHudFill;
        private static Image _arcaneHudProjectileIcon;
        private static Image _arcaneHudBarrierIcon;
        private static Text _arcaneHudReserveText;
        private static Text _arcaneHudBarrierText;
        private static Text _arcaneHudTierText;
        private static Text _arcaneHudProjectileCooldownText;
        private static Text _arcaneHudBarrierCooldownText;
        private static RectTransform _arcaneHudFillRect;
        /// <summary>
        /// True when the fill sprite loaded. The reserve fill then stays white over the artwork
        /// instead of using the blue-to-cyan colour gradient.
        /// </summary>
        private static bool _usesArcaneBarFillArt;

        /// <summary>
        /// Barrier state by GetPlayerID, for the local player and for remote players whose barrier
        /// broadcast arrived. ID 0 is never stored, because every writer returns early on 0.
        /// </summary>
        private static readonly Dictionary<long, BarrierState> ActiveBarriers =
            new Dictionary<long, BarrierState>();
        /// <summary>
        /// Breakdown end time by player ID. Entries are removed lazily by IsArcaneBreakdownActive
        /// and in batches by CleanupExpiredState.
        /// </summary>
        private static readonly Dictionary<long, float> ArcaneBreakdownUntil =
            new Dictionary<long, float>();

        /// <summary>
        /// Boss progression table for tiers 1–8. Each entry holds this system's own custom-data
        /// key, a second progress key, two display names and the prefab names whose deaths grant
        /// credit. Matching against prefab names ignores case.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress =
        {
            new BossProgressDef(1, "LNE_HighElf_Eikthyr", "defeated_eikthyr", "Eikthyr", "Eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_HighElf_Elder", "defeated_gdking", "El Sabio", "The Elder", "gd_king", "TheElder", "Elder"),
            new BossProgressDef(3, "LNE_HighElf_Bonemass", "defeated_bonemass", "Tuétano", "Bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_HighElf_Moder", "defeated_dragon", "Moder", "Moder", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_HighElf_Yagluth", "defeated_goblinking", "Yagluth", "Yagluth", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_HighElf_Queen", "defeated_queen", "La Reina", "The Queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_HighElf_Fader", "defeated_fader", "Fader", "Fader", "Fader"),
            new BossProgressDef(8, "LNE_HighElf_DeepNorth", "defeated_frozenking_p3", "Deep North", "Deep North", "FrozenKing_p3"),
        };

        // ---------------------------------------------------------------
        // CARGA DE PROYECTIL ARCANO (mantén pulsado [V])
        // ---------------------------------------------------------------
        private const float ChargeTapThreshold = 0.25f;
        /// <summary>
        /// Charge rises linearly from the 0.25 s tap threshold to full at this time, so it gains
        /// about 0.36 per second held.
        /// </summary>
        private const float ChargeFullTime = 3.0f;           // segundos hasta carga completa
        /// <summary>
        /// If the key is still held when this time per tier is reached, the charge overloads
        /// instead of firing. This runs from 6 s at tier 0 to 10 s at tier 8.
        /// </summary>
        private static readonly float[] ChargeOverloadTimeByTier =
        {
            6f, 6.5f, 7f, 7.5f, 8f, 8.5f, 9f, 9.5f, 10f,
        };
        /// <summary>
        /// Damage multiplier at full charge. The applied factor is 1 + (entry − 1) × charge, so
        /// tier 0 at charge 0.5 deals 1.3× damage.
        /// </summary>
        private static readonly float[] ChargeMaxDamageByTier =
        {
            1.6f, 1.7f, 1.8f, 1.9f, 2f, 2.15f, 2.3f, 2.45f, 2.6f,
        };
        /// <summary>
        /// Clamps the tier into 0–8 so any tier value, remote or local, stays inside the table.
        /// </summary>
        private static float ChargeOverloadTime(int tier) =>
            ChargeOverloadTimeByTier[Mathf.Clamp(tier, 0, ChargeOverloadTimeByTier.Length - 1)];
        /// <summary>
        /// Raises the charged shot's diameter and existing splash radius by up to 55%. The same
        /// constant is also the splash damage fraction for character hits and non-greater world
        /// impacts.
        /// </summary>
        private const float ChargeMaxSizeBonus = 0.55f;
        private const float ChargeMaxSpeedBonus = 0.15f;
        /// <summary>
        /// Extra pierce targets equal floor(2 × charge + 0.001). Charge 0.5 adds one and charge 1
        /// adds two.
        /// </summary>
        private const int ChargeMaxExtraPierce = 2;
        /// <summary>
        /// A charged shot with no splash at its tier gets one only at charge 0.6 or more, with
        /// radius 1.6 × charge. For example, charge 0.8 gives 1.28.
        /// </summary>
        private const float ChargeMinSplashRadius = 1.6f;
        /// <summary>
        /// The surcharge paid at release is base cost × this × charge, before the tier cost factor.
        /// At full charge the raw total is twice the base cost.
        /// </summary>
        private const float ChargeExtraCostAtFull = 1.0f;    // ×2 de coste total a carga completa
        /// <summary>
        /// Overload costs the caster 20% of max health and doubles the projectile cooldown. Other
        /// players within 3 m take up to 5% of their max health, falling off linearly with
        /// distance.
        /// </summary>
        private const float OverloadSelfDamageFraction = 0.20f;
        private const float OverloadCooldownMultiplier = 2f;
        private const float OverloadAllyRadius = 3f;
        private const float OverloadAllyDamageFraction = 0.05f;
        /// <summary>
        /// Delay from release to firing. The longer value is used when a release clip is playing,
        /// so the projectile leaves around the gesture; otherwise it fires almost at once.
        /// </summary>
        private const float ReleaseFireTime = 0.38f;
        private const float ReleaseFireTimeNoClip = 0.05f;
        /// <summary>
        /// These two names appear only in the log message about missing clips. The search itself
        /// uses ChargeClipNames and ReleaseClipNames.
        /// </summary>
        private const string ChargeClipName = "LNE_HighElf_ArcaneCharge";
        private const string ReleaseClipName = "LNE_HighElf_ArcaneRelease";
        /// <summary>
        /// Bundle name and folder passed to ItemManager.PrefabManager.RegisterAssetBundle when the
        /// charge clips are first searched for.
        /// </summary>
        private const string ChargeBundleName = "obleto";
        private const string ChargeBundleFolder = "assets";
        /// <summary>
        /// Internal so the charge relay can use the same RPC name when it sends and receives the
        /// charge payloads.
        /// </summary>
        internal const string RpcArcaneCharge = "LNE_HighElf_ArcaneCharge_V1";
        /// <summary>
        /// The fill is anchored 4 px in from the left of the 222 px charge bar, and its width is
        /// this value × charge.
        /// </summary>
        private const float ChargeBarInnerWidth = 214f;

        /// <summary>
        /// Clip name candidates are tried in order and the first one found wins. The bundle is
        /// searched first, then every loaded AnimationClip.
        /// </summary>
        private static readonly string[] BarrierCastClipNames = new[]
        {
            "LNE_HighElf_BarrierCast",
            "HumanM@MagicAttackCall1H01_L - Cast",
            "HumanM_MagicAttackCall1H01_L_-_Cast",
            "HumanM@MagicAttackCall1H01_L",
        };
        private static readonly string[] ChargeClipNames = new[]
        {
            "LNE_HighElf_ArcaneCharge",
            "HumanM@MagicAttackDirect1H01_L - Load",
            "HumanM_MagicAttackDirect1H01_L - Load",
            "HumanM@MagicAttackDirect1H01_L_-_Load",
            "HumanM_MagicAttackDirect1H01_L_-_Load",
        };
        private static readonly string[] ReleaseClipNames = new[]
        {
            "LNE_HighElf_ArcaneRelease",
            "HumanM@MagicAttackDirect1H01_L",
            "HumanM_MagicAttackDirect1H01_L",
        };

        /// <summary>
        /// Locomotion parameters copied each frame from the real Animator to the graph's own
        /// controller, so the base layer still walks, turns and crouches while the upper body plays
        /// the charge clip.
        /// </summary>
        private static readonly HashSet<int> ChargeLocomotionHashes = new HashSet<int>
        {
            Animator.StringToHash("onGround"),
            Animator.StringToHash("inWater"),
            Animator.StringToHash("forward_speed"),
            Animator.StringToHash("sideway_speed"),
            Animator.StringToHash("turn_speed"),
            Animator.StringToHash("speed"),
            Animator.StringToHash("moving"),
            Animator.StringToHash("crouching"),
            Animator.StringToHash("encumbered"),
        };

        /// <summary>
        /// Charge visuals by Player object, for local and remote casters alike. Keys whose Unity
        /// object has been destroyed are purged every 2 s by CleanupArcaneChargeVisuals.
        /// </summary>
        private static readonly Dictionary<Player, ArcaneChargeVisual> ChargeVisuals =
            new Dictionary<Player, ArcaneChargeVisual>();
        /// <summary>
        /// The orb colour is lerped from low to full by charge level, then pulsed toward the
        /// unstable colour in proportion to instability as the overload time nears.
        /// </summary>
        private static readonly Color ChargeColorLow = new Color(0.25f, 0.8f, 1f, 0.9f);
        private static readonly Color ChargeColorFull = new Color(0.68f, 0.38f, 1f, 0.92f);
        private static readonly Color ChargeColorUnstable = new Color(1f, 0.42f, 0.7f, 0.95f);

        // ---- Carga de Proyectil Arcano: estado local del casting ----
        private enum ArcaneChargePhase
        {
            /// <summary>
            /// Idle. This is the only phase in which the StartAttack patch lets the local player
            /// attack normally.
            /// </summary>
            None,
            Charging,    // [V] pulsado: sin lanzar aún
            Releasing,   // [V] soltado: golpe de lanzamiento en curso
        }

        /// <summary>
        /// Per-player state of one charge animation and orb. It is created by
        /// StartArcaneChargeVisual, animated each Update and torn down by
        /// DisposeArcaneChargeVisual.
        /// </summary>
        private sealed class ArcaneChargeVisual
        {
            /// <summary>
            /// The graph and its playables are used only while HasGraph is true. HasGraph is
            /// cleared when the graph is destroyed or stops being valid.
            /// </summary>
            internal PlayableGraph Graph;
            internal bool HasGraph;
            internal AnimatorControllerPlayable BaseController;
            internal AnimationLayerMixerPlayable Mixer;
            internal AnimationClipPlayable LoadPlayable;
            internal AnimationClipPlayable ReleasePlayable;
            internal bool HasRelease;
            internal Animator Animator;
            /// <summary>
            /// Snapshot of the animator parameters, used to find the locomotion parameters to copy
            /// each frame.
            /// </summary>
            internal AnimatorControllerParameter[] Parameters;
            /// <summary>
            /// Culling mode and speed saved before the graph forces AlwaysAnimate and speed 1.
            /// DisposeArcaneChargeVisual puts them back.
            /// </summary>
            internal AnimatorCullingMode OriginalCulling;
            internal float OriginalSpeed;
            internal Transform Hand;
            internal Transform Palm;
            internal GameObject Orb;
            internal Renderer OrbRenderer;
            internal Light OrbLight;
            internal Transform[] Motes;                 // 4 runas orbitan el orbe
            /// <summary>
            /// Start and ReleaseStart are Time.time stamps. Held time for the orb is ReleaseStart −
            /// Start once released, so the orb freezes at the charge reached.
            /// </summary>
            internal float Start;
            internal float ReleaseStart;
            internal bool Releasing;
            /// <summary>
            /// How long the release visuals last: the release clip length with a 0.3 s minimum, or
            /// ChargeTapThreshold when there is no graph or release clip.
            /// </summary>
            internal float ReleaseLength;
            internal float Charge;
            internal int Tier;
        }

        /// <summary>
        /// Barrier bookkeeping for one player. Until is a Time.time deadline. Remaining durability
        /// is counted down either by the manual absorb path or from the native shield's absorbed
        /// total.
        /// </summary>
        private sealed class BarrierState
        {
            internal float Until;
            internal bool AllyVersion;
            internal float RemainingDurability;
            internal float MaximumDurability;
        }

        /// <summary>
        /// Immutable definition of one boss tier. A null params array becomes an empty array, so
        /// FindBossProgress can always loop over it.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string SpanishName;
            internal readonly string EnglishName;
            internal readonly string[] BossPrefabs;

            internal BossProgressDef(int tier, string lneKey, string ventureKey, string spanishName, string englishName, params string[] bossPrefabs)
            {
                Tier = tier;
                LneKey = lneKey;
                VentureKey = ventureKey;
                SpanishName = spanishName;
                EnglishName = englishName;
                BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Snapshot of ability values for an external display, filled in by GetCompendiumStats from
        /// the same helpers that gameplay uses.
        /// </summary>
        internal struct CompendiumStats
        {
            internal string ProjectileKey;
            internal string BarrierKey;
            internal float ProjectileCost;
            internal float ProjectileCooldown;
            internal float ProjectileRadius;
            internal float BarrierCost;
            internal float BarrierCooldown;
            internal float BarrierDuration;
            internal float BarrierDurability;
            internal float ShareRadius;
            internal float AllyDurabilityMultiplier;
            internal float BreakdownDuration;
            internal float BreakdownDamageMultiplier;
            internal float FullChargeTime;
            internal float FullChargeCost;
            internal float OverloadSelfFraction;
            internal float OverloadAllyFraction;
            internal float OverloadRadius;
            internal int BarrierTier;
            internal int SharedBarrierTier;
            internal int ProjectileTargets;
        }

        /// <summary>
        /// Projectile parameters built by GetProjectileStats. FireChargedArcaneProjectile then
        /// scales damage, size, speed, splash and pierce by charge before spawning the projectile.
        /// </summary>
        private struct ProjectileStats
        {
            internal float Damage;
            internal float Speed;
            internal float Radius;
            internal float Diameter;
            internal int PierceTargets;
            /// <summary>
            /// Greater switches to the larger projectile visual and stronger impact effects. It is
            /// set at tier 8 or by a charge of 0.95 or more.
            /// </summary>
            internal float RawEitrCost;
            internal bool Greater;
            internal float HomingTurn;
            internal float HomingCone;
            internal float HomingRange;
        }

        /// <summary>
        /// Local charge state machine, advanced only by UpdateLocalArcaneCharge. Tier and base cost
        /// are fixed when charging starts, so the release uses the same values.
        /// </summary>
        private static ArcaneChargePhase _chargePhase = ArcaneChargePhase.None;
        private static float _chargeStart;
        private static float _chargeReleaseStart;
        private static bool _chargeFired;
        private static float _chargeLevel;
        private static int _chargeTier;
        private static float _chargeBaseCost;
        /// <summary>
        /// Clips loaded once by LoadArcaneChargeClips. A missing charge clip is searched for again
        /// at most every 10 s, and the warning about it is logged only once.
        /// </summary>
        private static AnimationClip _chargeClip;
        private static AnimationClip _releaseClip;
        private static float _nextChargeClipSearch;
        private static bool _loggedMissingChargeClips;
        /// <summary>
        /// Upper-body mask, built once and shared by every charge graph.
        /// </summary>
        private static AvatarMask _chargeUpperBodyMask;
        /// <summary>
        /// Charge bar elements built lazily by EnsureArcaneChargeBar and hidden whenever the local
        /// phase is not Charging.
        /// </summary>
        private static GameObject _chargeBarRoot;
        private static RectTransform _chargeBarFill;
        private static Image _chargeBarFillImage;
        private static Text _chargeBarText;
        private static float _nextChargeVisualCleanup;

        /// <summary>
        /// ObjectDB can be rebuilt, and CopyOtherDB copies content in. The shield statuses are
        /// registered again after both so the barrier hashes can still be found.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                RegisterArcaneBarrierStatuses(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDBCopyOtherDBPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                RegisterArcaneBarrierStatuses(__instance);
            }
        }

        /// <summary>
        /// Attaches the network relay as soon as a Player object awakens, so remote players can
        /// receive barrier and projectile RPCs before they ever cast.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureRelay(__instance);
            }
        }

        /// <summary>
        /// On local respawn, clears both cooldowns, any barrier or breakdown record and both native
        /// shields. Nothing from the previous life carries over.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerOnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureRelay(__instance);
                if (__instance != Player.m_localPlayer) return;
                _projectileCooldownUntil = 0f;
                _barrierCooldownUntil = 0f;
                long id = SafePlayerId(__instance);
                if (id != 0L)
                {
                    ActiveBarriers.Remove(id);
                    ArcaneBreakdownUntil.Remove(id);
                }
                LNE_NativeShieldStatusFactory.RemoveFromPlayer(__instance, BarrierStatusHash);
                LNE_NativeShieldStatusFactory.RemoveFromPlayer(__instance, AllyBarrierStatusHash);
            }
        }

        /// <summary>
        /// Runs for every player but only acts fully for the local one. The order matters: the HUD
        /// is ensured, native shield durability is synced, the HUD is refreshed, stale entries are
        /// cleaned, death and race loss are handled, breakdown drains eitr, and only then is the
        /// barrier key read.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                // Remote players only need the relay. All input, HUD and barrier sync below belong
                // to the local player.
                if (__instance == null) return;
                EnsureRelay(__instance);
                if (__instance != Player.m_localPlayer) return;

                EnsureArcaneHud();
                SyncNativeBarrierState(__instance);
                UpdateArcaneHud(__instance);

                // Expired-entry cleanup is throttled to twice a second.
                if (Time.time >= _nextCleanup)
                {
                    _nextCleanup = Time.time + 0.5f;
                    CleanupExpiredState();
                }

                // A dead player loses any barrier, with a break broadcast but no break visual, and
                // skips the rest of the update.
                if (__instance.IsDead())
                {
                    long deadId = SafePlayerId(__instance);
                    if ((deadId != 0L && ActiveBarriers.ContainsKey(deadId)) || HasNativeBarrier(__instance))
                        RemoveBarrier(__instance, true, false);
                    return;
                }
                // If the race is lost, the player's own self barrier is removed. An ally barrier
                // received from someone else is kept.
                if (!HasHighElfRace(__instance))
                {
                    long id = SafePlayerId(__instance);
                    bool ownerOwnsBarrier = id != 0L && ActiveBarriers.TryGetValue(id, out BarrierState ownedState) && ownedState != null && !ownedState.AllyVersion;
                    if (ownerOwnsBarrier || LNE_NativeShieldStatusFactory.FindOnPlayer(__instance, BarrierStatusHash) != null)
                        RemoveBarrier(__instance, true, false);
                    return;
                }

                // While breakdown lasts, all remaining eitr is drained every frame through
                // ConsumeRawEitr. That writes the value directly, so it does not pass through the
                // UseEitr patches and cannot re-trigger breakdown.
                if (IsArcaneBreakdownActive(__instance) && __instance.GetEitr() > 0.001f)
                {
                    ConsumeRawEitr(__instance, __instance.GetEitr());
                }

                // Las teclas de habilidades de raza no actúan con el chat, la consola
                // o ventanas de interfaz abiertas.
                if (GameplayInputBlocked()) return;

                // Only the barrier key is read here. The projectile key is read by the charge
                // update in ArcaneChargePlayerUpdatePatch.
                if (Input.GetKeyDown(BarrierKey)) TryCastBarrier(__instance);
            }
        }

        /// <summary>
        /// Prefix so the player ID can still be read before destruction. It removes the player's
        /// dictionary entries and native shields.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerOnDestroyPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                long id = SafePlayerId(__instance);
                if (id != 0L)
                {
                    ActiveBarriers.Remove(id);
                    ArcaneBreakdownUntil.Remove(id);
                }
                LNE_NativeShieldStatusFactory.RemoveFromPlayer(__instance, BarrierStatusHash);
                LNE_NativeShieldStatusFactory.RemoveFromPlayer(__instance, AllyBarrierStatusHash);
            }
        }

        /// <summary>
        /// Runs last so it sees the final food totals. It tops eitr up so the base value from the
        /// race effect plus this bonus reaches the tier reserve. For example, with a reserve of 34
        /// and a race base of 25, 9 is added; if the race base already exceeds the reserve, nothing
        /// is added.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class HighElfReservePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (__instance == null || !HasHighElfRace(__instance)) return;

                int tier = GetBossTier(__instance);
                float reserve = GetArcaneReserve(tier);
                float existing = GetExistingHighElfBaseEitr(__instance);
                float missing = Mathf.Max(0f, reserve - existing);
                eitr += missing;
            }
        }

        /// <summary>
        /// Runs last among UseEitr patches. The prefix rescales the cost by the tier factor divided
        /// by the race effect's own modifier factor.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UseEitr")]
        private static class HighElfEitrEfficiencyPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance, ref float v)
            {
                if (__instance == null || v <= 0f || !HasHighElfRace(__instance)) return;
                int tier = GetBossTier(__instance);
                float desiredModifier = GetDesiredEitrCostModifier(tier);
                float existingModifier = GetExistingHighElfEitrCostModifier(__instance);
                // For example, race modifier -0.10 and tier modifier -0.15 give factors 0.90 and
                // 0.85, so a cost of 12 becomes 12 × 0.85 / 0.90 ≈ 11.33. Both factors have a
                // floor of 0.01 to avoid dividing by zero.
                float previousCostFactor = Mathf.Max(0.01f, 1f + existingModifier);
                float desiredCostFactor = Mathf.Max(0.01f, 1f + desiredModifier);
                v = v * (desiredCostFactor / previousCostFactor);
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                // After any eitr use by a High Elf, dropping to 0.05 or less starts Arcane
                // Breakdown.
                if (__instance == null || !HasHighElfRace(__instance)) return;
                if (__instance.GetEitr() <= 0.05f) TriggerArcaneBreakdown(__instance);
            }
        }

        /// <summary>
        /// Priority First so it runs before the barrier prefix. It handles hits on a remote player
        /// that this client does not own, where the attacker is either missing or the local player.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterPlayerDamageOwnerRoutingPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                Player victim = __instance as Player;
                Player attacker = hit != null ? hit.GetAttacker() as Player : null;
                // Every case other than a hit on another player's unowned object returns true, so
                // the game's normal Damage runs.
                if (victim == null || (attacker != null && attacker != Player.m_localPlayer) ||
                    Player.m_localPlayer == null || victim == Player.m_localPlayer ||
                    victim.m_nview == null || !victim.m_nview.IsValid() || victim.m_nview.IsOwner())
                    return true;
                try
                {
                    // The hit is sent to the owner's client as RPC_Damage, and the local Damage
                    // call is skipped by returning false. If there is no owner or the RPC throws,
                    // the original runs instead.
                    long owner = victim.GetOwner();
                    if (owner != 0L)
                    {
                        victim.m_nview.InvokeRPC(owner, "RPC_Damage", hit);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE HighElf] PvP damage RPC failed: " + ex.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs last and only on the client that owns the victim. It scales the HitData before the
        /// game applies it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamageBarrierPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!(__instance is Player player) || hit == null || hit.GetTotalDamage() <= 0f) return;
                if (player.m_nview != null && player.m_nview.IsValid() && !player.m_nview.IsOwner()) return;

                // The native shield status absorbs the hit by itself.
                if (HasNativeBarrier(player))
                    return;

                if (HasHighElfRace(player) && IsArcaneBreakdownActive(player))
                {
                    hit.ApplyModifier(ArcaneBreakdownDamageTakenMultiplier);
                }

                // TryGetBarrier also deletes an expired record, so a barrier past its Until no
                // longer absorbs anything.
                if (!TryGetBarrier(player, out BarrierState state)) return;

                float incoming = Mathf.Max(0f, hit.GetTotalDamage());
                // A zero-damage hit or an empty barrier breaks the barrier at once. Losing a self
                // barrier starts breakdown; losing an ally barrier does not.
                if (incoming <= 0.001f || state.RemainingDurability <= 0.001f)
                {
                    RemoveBarrier(player, true, true);
                    if (!state.AllyVersion && HasHighElfRace(player)) TriggerArcaneBreakdown(player);
                    return;
                }

                // For example, a self barrier with 60 durability facing 100 damage absorbs 60: the
                // ratio is 0.6, the hit is scaled by 0.4, and the barrier breaks. An ally barrier
                // facing the same hit absorbs 100 × 0.2 = 20, and the hit is scaled by 0.8.
                float incomingAfterMultiplier = state.AllyVersion ? incoming * AllyBarrierReduction : incoming;
                float absorbed = Mathf.Min(Mathf.Max(0f, incomingAfterMultiplier), state.RemainingDurability);
                if (absorbed <= 0.001f)
                {
                    RemoveBarrier(player, true, true);
                    if (!state.AllyVersion && HasHighElfRace(player)) TriggerArcaneBreakdown(player);
                    return;
                }

                float ratio = Mathf.Clamp01(absorbed / incoming);
                hit.ApplyModifier(1f - ratio);
                // The remaining durability never goes below zero. The visual's durability ratio is
                // refreshed before any break is checked.
                state.RemainingDurability = Mathf.Max(0f, state.RemainingDurability - absorbed);

                RefreshBarrierVisualDurability(player, state);
                if (state.RemainingDurability <= 0.001f)
                {
                    // AllyVersion is read before RemoveBarrier deletes the record, so the
                    // breakdown decision still reflects the barrier that just broke.
                    bool selfBreakdown = !state.AllyVersion;
                    RemoveBarrier(player, true, true);
                    if (selfBreakdown && HasHighElfRace(player)) TriggerArcaneBreakdown(player);
                }
            }
        }

        /// <summary>
        /// Grants boss credit to the local High Elf when any character whose prefab name is in
        /// BossProgress dies within BossCreditRange, 100 m by default, of them. Credit is given
        /// once per key.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterDeathBossProgressPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null) return;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !HasHighElfRace(player)) return;
                BossProgressDef def = FindBossProgress(__instance);
                if (def == null) return;

                float distance = Vector3.Distance(player.transform.position, __instance.transform.position);
                if (distance > BossCreditRange) return;
                if (HasPersonalProgress(player, def.LneKey)) return;

                // Progress is stored as "1" under this system's own key. HasPersonalProgress
                // treats any other non-empty value except "0" and "false" as credit too.
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                player.m_customData[def.LneKey] = "1";
                ShowBossProgressMessage(player, def);
            }
        }

        /// <summary>
        /// A second Update postfix for charging. It adds the charge relay and animates charge
        /// visuals for every player, and drives input only for the local one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class ArcaneChargePlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                EnsureArcaneChargeRelay(__instance);
                if (ChargeVisuals.Count > 0 && ChargeVisuals.TryGetValue(__instance, out ArcaneChargeVisual visual) && visual != null)
                {
                    UpdateArcaneChargeVisual(__instance, visual);
                }
                // The sweep for destroyed players runs every 2 s, and only while any charge visual
                // exists.
                if (ChargeVisuals.Count > 0 && Time.time >= _nextChargeVisualCleanup)
                {
                    _nextChargeVisualCleanup = Time.time + 2f;
                    CleanupArcaneChargeVisuals();
                }
                if (__instance != Player.m_localPlayer) return;
                // Any exception in the local charge logic cancels the charge without a message, so
                // the state machine cannot stay stuck in Charging or Releasing.
                try
                {
                    UpdateLocalArcaneCharge(__instance);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[LNE HighElf Charge] " + ex.Message);
                    CancelArcaneCharge(__instance, false);
                }
            }
        }

        /// <summary>
        /// While the local player is charging or releasing, StartAttack returns false and the
        /// original is skipped, so weapon attacks cannot overlap the cast.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class ArcaneChargeStartAttackPatch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (_chargePhase == ArcaneChargePhase.None) return true;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Registers both shield templates with the base duration and tier 0 durability. The real
        /// duration and durability are passed per application in ApplyNativeBarrierStatus.
        /// </summary>
        private static void RegisterArcaneBarrierStatuses(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            _arcaneBarrierStatus = LNE_NativeShieldStatusFactory.Register(db, BarrierStatusName,
                "$lne_arcane_barrier_name", "$lne_arcane_barrier_tooltip",
                BarrierIconFileName, BarrierDurationBase, BarrierDurabilityByTier[0]);
            _allyBarrierStatus = LNE_NativeShieldStatusFactory.Register(db, AllyBarrierStatusName,
                "$lne_ally_barrier_name", "$lne_ally_barrier_tooltip",
                BarrierIconFileName, BarrierDurationBase,
                BarrierDurabilityByTier[0] * AllyDurabilityMultiplier);
        }

        /// <summary>
        /// Adds the network relay if it is missing and calls Initialize with the player. This
        /// happens on Awake, on spawn and on every Update.
        /// </summary>
        private static void EnsureRelay(Player player)
        {
            if (player == null) return;
            LNE_HighElfArcaneNetworkRelay relay = player.GetComponent<LNE_HighElfArcaneNetworkRelay>();
            if (relay == null) relay = player.gameObject.AddComponent<LNE_HighElfArcaneNetworkRelay>();
            relay.Initialize(player);
        }

        /// <summary>
        /// For a tracked barrier, reads the native shield's remaining absorb, which is
        /// m_totalAbsorbDamage − m_damage, into the state and the visual. If the shield is gone or
        /// used up, the record is removed.
        /// </summary>
        private static void SyncNativeBarrierState(Player player)
        {
            if (player == null) return;
            long id = SafePlayerId(player);
            if (id == 0L || !ActiveBarriers.TryGetValue(id, out BarrierState state) || state == null) return;

            int nativeHash = state.AllyVersion ? AllyBarrierStatusHash : BarrierStatusHash;
            SE_Shield nativeBarrier = LNE_NativeShieldStatusFactory.FindOnPlayer(player, nativeHash);
            if (nativeBarrier != null)
            {
                state.RemainingDurability = Mathf.Max(0f, nativeBarrier.m_totalAbsorbDamage - nativeBarrier.m_damage);
                RefreshBarrierVisualDurability(player, state);
                if (state.RemainingDurability > 0.001f) return;
            }
            // A break counts as natural when durability ran out, or when the shield vanished more
            // than 0.2 s before the recorded expiry. Only a natural break shows the break visual
            // and, for a self barrier, starts breakdown. A barrier that simply timed out just
            // disappears.
            bool naturalBreak = state.RemainingDurability <= 0.001f || Time.time + 0.2f < state.Until;
            bool applyBreakdown = !state.AllyVersion;
            RemoveBarrier(player, true, naturalBreak);
            if (naturalBreak && applyBreakdown && HasHighElfRace(player)) TriggerArcaneBreakdown(player);
        }

        /// <summary>
        /// The tier is clamped to 0–8 and the table entry is passed to TierValue as the default, so
        /// a config value can replace it per tier.
        /// </summary>
        private static float GetArcaneReserve(int tier)
        {
            int index = Mathf.Clamp(tier, 0, ReserveByTier.Length - 1);
            return LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.Reserve, index, ReserveByTier[index]);
        }

        /// <summary>
        /// Finds the race status effect, matched either by reference or by name, and returns its
        /// baseEitrExtra, floored at 0. It returns 0 when no such effect is active or the lookup
        /// throws.
        /// </summary>
        private static float GetExistingHighElfBaseEitr(Player player)
        {
            if (player?.GetSEMan() == null) return 0f;
            try
            {
                foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
                {
                    if (!(se is ObleToSE_Stats race)) continue;
                    if (se == EffectRegister.highElfRaceEffect ||
                        string.Equals(se.name, RaceEffectName, StringComparison.OrdinalIgnoreCase))
                    {
                        return Mathf.Max(0f, race.baseEitrExtra);
                    }
                }
            }
            catch { }
            return 0f;
        }

        private static float GetDesiredEitrCostModifier(int tier)
        {
            int index = Mathf.Clamp(tier, 0, EitrCostModifierByTier.Length - 1);
            return LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.EitrCostModifier, index, EitrCostModifierByTier[index]);
        }

        /// <summary>
        /// Returns the race effect's own eitrCostModifier, or -0.10 if it cannot be found. That is
        /// the value the UseEitr prefix divides out.
        /// </summary>
        private static float GetExistingHighElfEitrCostModifier(Player player)
        {
            if (player?.GetSEMan() == null) return -0.10f;
            try
            {
                foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
                {
                    if (!(se is ObleToSE_Stats race)) continue;
                    if (se == EffectRegister.highElfRaceEffect ||
                        string.Equals(se.name, RaceEffectName, StringComparison.OrdinalIgnoreCase))
                    {
                        return race.eitrCostModifier;
                    }
                }
            }
            catch { }
            return -0.10f;
        }

        /// <summary>
        /// Estimates what a raw cost really takes at the current tier: raw × (1 + tier modifier).
        /// For example, 12 raw at tier 0 gives 12 × 0.90 = 10.8. Negative input is clamped to 0.
        /// </summary>
        private static float GetEffectiveAbilityCost(Player player, float rawCost)
        {
            if (player == null || rawCost <= 0f) return Mathf.Max(0f, rawCost);
            float current = GetDesiredEitrCostModifier(GetBossTier(player));
            return Mathf.Max(0f, rawCost * (1f + current));
        }

        /// <summary>
        /// Has a 0.001 tolerance, so float rounding cannot refuse a cost that equals the current
        /// eitr exactly.
        /// </summary>
        private static bool CanPayAbilityCost(Player player, float rawCost)
        {
            if (player == null) return false;
            return player.GetEitr() + 0.001f >= GetEffectiveAbilityCost(player, rawCost);
        }

        /// <summary>
        /// Passes the raw cost to UseEitr, where the prefix applies the tier scaling. The
        /// affordability check uses the same tier-scaled estimate.
        /// </summary>
        private static bool SpendAbilityEitr(Player player, float rawCost)
        {
            if (!CanPayAbilityCost(player, rawCost)) return false;
            player.UseEitr(rawCost);
            return true;
        }

        /// <summary>
        /// Extends breakdown to whichever ends later, the existing deadline or now + duration. The
        /// message and burst visual appear only when no breakdown was running and the player is
        /// local.
        /// </summary>
        private static void TriggerArcaneBreakdown(Player player)
        {
            if (player == null || !HasHighElfRace(player)) return;
            long id = SafePlayerId(player);
            if (id == 0L) return;
            bool wasActive = ArcaneBreakdownUntil.TryGetValue(id, out float existingUntil) && existingUntil > Time.time;
            ArcaneBreakdownUntil[id] = Mathf.Max(existingUntil, Time.time + ArcaneBreakdownDuration);
            if (!wasActive && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, IsSpanish()
                    ? "¡Quiebre Arcano! Tu reserva se ha agotado."
                    : LNE_Localization.English("Arcane Breakdown! Your reserve has been depleted."));
                SpawnArcaneBreakdownVisual(player);
            }
        }

        /// <summary>
        /// Treats an expired entry as inactive and deletes it in the same call.
        /// </summary>
        private static bool IsArcaneBreakdownActive(Player player)
        {
            long id = SafePlayerId(player);
            if (id == 0L || !ArcaneBreakdownUntil.TryGetValue(id, out float until)) return false;
            if (until <= Time.time)
            {
                ArcaneBreakdownUntil.Remove(id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the eitr field found by reflection, on Player or Character, to max(0, current −
        /// amount). This leaves out UseEitr and its patches. AddEitr with a negative amount is used
        /// only if the field cannot be found or written.
        /// </summary>
        private static void ConsumeRawEitr(Player player, float amount)
        {
            if (player == null || amount <= 0f) return;
            float current = Mathf.Max(0f, player.GetEitr());
            float target = Mathf.Max(0f, current - amount);
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Player), "m_eitr") ??
                                  AccessTools.Field(typeof(Character), "m_eitr");
                if (field != null)
                {
                    field.SetValue(player, target);
                    return;
                }
            }
            catch { }
            try { player.AddEitr(-amount); } catch { }
        }

        /// <summary>
        /// Instant cast with no charging. It checks cooldown and affordability, fires from 1.45 m
        /// up and 0.7 m ahead along the look direction, and broadcasts the projectile with its
        /// homing and pierce values.
        /// </summary>
        private static void TryCastArcaneProjectile(Player player)
        {
            if (player == null || !HasHighElfRace(player)) return;
            if (Time.time < _projectileCooldownUntil)
            {
                float wait = Mathf.Max(0f, _projectileCooldownUntil - Time.time);
                player.Message(MessageHud.MessageType.Center,
                    (IsSpanish() ? "Proyectil Arcano en recarga: " : LNE_Localization.English("Arcane Projectile cooldown: ")) + Mathf.CeilToInt(wait) + " s.");
                return;
            }

            int tier = GetBossTier(player);
            ProjectileStats stats = GetProjectileStats(tier, player);
            if (!CanPayAbilityCost(player, stats.RawEitrCost))
            {
                ShowNoEitr(player, GetEffectiveAbilityCost(player, stats.RawEitrCost));
                return;
            }

            Vector3 look = player.GetLookDir();
            // A zero look vector falls back to the body's forward direction, so Normalize never
            // sees zero length.
            if (look.sqrMagnitude < 0.001f) look = player.transform.forward;
            look.Normalize();
            Vector3 start = player.transform.position + Vector3.up * 1.45f + look * 0.7f;
            Vector3 velocity = look * stats.Speed;

            // Eitr is spent only after both checks pass, and the cooldown starts only after a
            // successful spend.
            if (!SpendAbilityEitr(player, stats.RawEitrCost)) return;
            _projectileCooldownUntil = Time.time + ProjectileCooldown;
            CreateProjectile(player, start, velocity, stats, true);
            LNE_HighElfArcaneNetworkRelay relay = player.GetComponent<LNE_HighElfArcaneNetworkRelay>();
            relay?.BroadcastProjectile(start, velocity, stats.Diameter, ProjectileLifetime,
                stats.Greater, stats.HomingTurn, stats.HomingCone, stats.HomingRange,
                stats.PierceTargets);

            player.Message(MessageHud.MessageType.TopLeft, stats.Greater
                ? (IsSpanish() ? "Gran Proyectil Arcano" : LNE_Localization.English("Greater Arcane Projectile"))
                : (IsSpanish() ? "Proyectil Arcano" : LNE_Localization.English("Arcane Projectile")));
        }

        /// <summary>
        /// Starts from fixed tables by tier, then lets config override speed, splash radius and
        /// pierce per tier. Damage comes from LNE_RaceProgression.AbilityDamage with a level-zero
        /// base of 20 unless configured, scaled with ElementalMagic.
        /// </summary>
        private static ProjectileStats GetProjectileStats(int tier, Player player)
        {
            tier = Mathf.Clamp(tier, 0, 8);
            var stats = new ProjectileStats
            {
                Damage = 26f,
                Speed = 23f,
                Radius = 0f,
                Diameter = 0.34f,
                PierceTargets = 1,
                RawEitrCost = ProjectileBaseEitrCost,
                Greater = false,
            };
            stats.Speed = new[] { 23f, 25f, 26f, 27f, 28f, 29f, 30f, 31.4f, 32f }[tier];
            stats.Radius = new[] { 0f, 0f, 0f, 1.5f, 1.8f, 2.1f, 2.4f, 2.82f, 3f }[tier];
            // Size steps 0.34 → 0.46 from tier 4 → 0.62 at tier 8. Before config, pierce steps
            // from 1 to 2 at tier 5 and to 3 at tier 8.
            stats.Diameter = tier >= 8 ? 0.62f : tier >= 4 ? 0.46f : 0.34f;
            stats.PierceTargets = tier >= 8 ? 3 : tier >= 5 ? 2 : 1;
            stats.Greater = tier >= 8;
            stats.Damage = LNE_RaceProgression.AbilityDamage(
                LNE_HighElfArcaneConfig.ProjectileLevelZeroDamage != null ? LNE_HighElfArcaneConfig.ProjectileLevelZeroDamage.Value : 20f,
                tier, player, Skills.SkillType.ElementalMagic);
            stats.Speed = LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.ProjectileSpeed, tier, stats.Speed);
            stats.Radius = LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.ProjectileRadius, tier, stats.Radius);
            stats.PierceTargets = LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.ProjectilePierce, tier, stats.PierceTargets);
            // Homing grows linearly with tier. At tier 8 the turn is 70 + 120 = 190, the cone 25 +
            // 24 = 49 and the range 12 + 12 = 24, in whatever units the projectile component uses.
            stats.HomingTurn = 70f + 15f * tier;
            stats.HomingCone = 25f + 3f * tier;
            stats.HomingRange = 12f + 1.5f * tier;
            return stats;
        }

        /// <summary>
        /// Builds the visual-only copy of a broadcast projectile. It clamps a diameter from the
        /// network to 0.2–1.2 and a lifetime to 0.5–8 s before use.
        /// </summary>
        internal static void CreateRemoteProjectile(Vector3 start, Vector3 velocity, float diameter, float lifetime, bool greater, Player owner = null, float homingTurn = 0f, float homingCone = 0f, float homingRange = 0f, int pierceTargets = 1)
        {
            // Remote players only advance the same arc visually; they never apply damage.
            var stats = new ProjectileStats { Damage = 0f, Speed = velocity.magnitude, Radius = 0f,
                                              Diameter = Mathf.Clamp(diameter, 0.2f, 1.2f), PierceTargets = 0, RawEitrCost = 0f, Greater = greater };
            var visual = CreateProjectileVisual(start, stats.Diameter, greater);
            if (visual == null) return;
            var proj = visual.AddComponent<LNE_HighElfArcaneProjectileVisual>();
            proj.Initialize(velocity, Mathf.Clamp(lifetime, 0.5f, 8f));
            proj.SetHoming(owner, homingTurn, homingCone, homingRange, pierceTargets);
        }

        /// <summary>
        /// Spawns the damaging local projectile on a fresh visual and passes homing separately.
        /// Nothing is spawned if the visual factory returns null.
        /// </summary>
        private static void CreateProjectile(Player owner, Vector3 start, Vector3 velocity, ProjectileStats stats, bool authoritative)
        {
            var visual = CreateProjectileVisual(start, stats.Diameter, stats.Greater);
            if (visual == null) return;
            var proj = visual.AddComponent<LNE_HighElfArcaneProjectile>();
            proj.Initialize(owner, velocity, ProjectileLifetime, stats.Diameter, stats.Damage, stats.Radius, stats.PierceTargets, authoritative);
            proj.SetHoming(stats.HomingTurn, stats.HomingCone, stats.HomingRange);
        }

        private static GameObject CreateProjectileVisual(Vector3 position, float diameter, bool greater)
        {
            return LNE_HighElfArcaneVfx.CreateProjectileVisual(position, diameter, greater);
        }

        /// <summary>
        /// A direct character hit deals full damage to the target, then splashes others in radius
        /// with 55% of that damage. The impact visual counts as greater when the radius is 2.9 or
        /// more.
        /// </summary>
        internal static void ResolveProjectileCharacterHit(Player owner, Character target, Vector3 point, Vector3 direction, float damage, float radius)
        {
            if (owner == null || target == null || !CanDamage(owner, target)) return;
            ApplyArcaneHit(owner, target, point, direction, damage);
            if (radius > 0.01f)
            {
                ApplyArcaneSplash(owner, target, point, direction, damage * ChargeMaxSizeBonus, radius);
            }
            SpawnArcaneImpactVisual(point, Mathf.Max(0.8f, radius), radius >= 2.9f);
        }

        /// <summary>
        /// Terrain or world impacts deal splash only. A greater projectile splashes at 70% of
        /// damage, any other at 55%. The visual radius never drops below 0.8.
        /// </summary>
        internal static void ResolveProjectileWorldImpact(Player owner, Vector3 point, Vector3 direction, float damage, float radius, bool greater)
        {
            if (owner != null && radius > 0.01f) ApplyArcaneSplash(owner, null, point, direction, damage * (greater ? 0.7f : ChargeMaxSizeBonus), radius);
            SpawnArcaneImpactVisual(point, Mathf.Max(0.8f, radius), greater);
        }

        /// <summary>
        /// Builds a lightning hit credited to the caster, with ElementalMagic as skill and its
        /// level recorded (0 if the lookup throws). The hit is dodgeable and blockable.
        /// </summary>
        private static void ApplyArcaneHit(Player owner, Character target, Vector3 point, Vector3 direction, float damage)
        {
            if (owner == null || target == null || damage <= 0f || !CanDamage(owner, target)) return;
            var hit = new HitData();
            hit.m_damage.m_lightning = damage;
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_pushForce = 8f;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1.05f;
            try { hit.m_skillLevel = owner.GetSkillLevel(Skills.SkillType.ElementalMagic); }
            catch { hit.m_skillLevel = 0f; }
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.SetAttacker(owner);
            ApplyArcaneCharacterHit(target, hit);
        }

        /// <summary>
        /// Uses an overlap sphere on all layers, ignoring triggers. A character with several
        /// colliders is hit once because of the HashSet. The direct target is skipped so it does
        /// not take splash on top of its direct hit.
        /// </summary>
        private static void ApplyArcaneSplash(Player owner, Character directTarget, Vector3 point, Vector3 direction, float damage, float radius)
        {
            if (owner == null || damage <= 0f || radius <= 0f) return;

            var colliders = Physics.OverlapSphere(point, radius, ~0, QueryTriggerInteraction.Ignore);
            if (colliders == null || colliders.Length == 0)
            {
                return;
            }

            var damagedCharacters = new HashSet<Character>();
            foreach (Collider collider in colliders)
            {
                if (collider == null) continue;

                Character character = null;
                try { character = collider.GetComponentInParent<Character>(); }
                catch { }
                if (character == null || character == directTarget || !damagedCharacters.Add(character)) continue;
                if (!CanDamage(owner, character)) continue;

                // The push direction points from the blast centre to the victim. If they stand on
                // the centre, the projectile direction is used instead.
                Vector3 awayDirection = character.transform.position - point;
                if (awayDirection.sqrMagnitude < 0.001f) awayDirection = direction;
                awayDirection.Normalize();

                var hit = new HitData();
                hit.m_damage.m_lightning = damage;
                hit.m_point = character.transform.position;
                hit.m_dir = awayDirection;
                hit.m_pushForce = 5f;
                hit.m_backstabBonus = 1f;
                hit.m_staggerMultiplier = 1f;
                try { hit.m_skillLevel = owner.GetSkillLevel(Skills.SkillType.ElementalMagic); }
                catch { hit.m_skillLevel = 0f; }
                hit.m_skill = Skills.SkillType.ElementalMagic;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.SetAttacker(owner);
                ApplyArcaneCharacterHit(character, hit);
            }
        }

        /// <summary>
        /// A remote player with a valid view and a known owner is damaged by RPC to that owner's
        /// client. Every other case, or a failed RPC, calls Damage locally.
        /// </summary>
        private static void ApplyArcaneCharacterHit(Character target, HitData hit)
        {
            if (target == null || hit == null) return;
            var victim = target as Player;
            if (victim != null && victim != Player.m_localPlayer && victim.m_nview != null && victim.m_nview.IsValid())
            {
                try
                {
                    long ownerId = victim.GetOwner();
                    if (ownerId != 0L)
                    {
                        victim.m_nview.InvokeRPC(ownerId, "RPC_Damage", hit);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE HighElf] Arcane PvP RPC failed: " + ex.Message);
                }
            }
            target.Damage(hit);
        }

        /// <summary>
        /// Checks are made in order: tier unlock, cooldown, affordability. Each failure shows a
        /// message and spends nothing.
        /// </summary>
        private static void TryCastBarrier(Player player)
        {
            if (player == null || !HasHighElfRace(player)) return;
            int tier = GetBossTier(player);
            if (tier < BarrierRequiredBossTier)
            {
                // Names the boss whose tier equals the unlock threshold. If no entry matches, the
                // English text falls back to "The Elder" and the Spanish text is left without a
                // name.
                BossProgressDef required = BossProgress.FirstOrDefault(b => b.Tier == BarrierRequiredBossTier);
                player.Message(MessageHud.MessageType.Center, IsSpanish()
                    ? "Barrera Arcana requiere derrotar personalmente a " + required?.SpanishName + "."
                    : LNE_Localization.English("Arcane Barrier requires personally defeating ") + LNE_Localization.English(required?.EnglishName ?? "The Elder") + ".");
                return;
            }
            if (Time.time < _barrierCooldownUntil)
            {
                float wait = Mathf.Max(0f, _barrierCooldownUntil - Time.time);
                player.Message(MessageHud.MessageType.Center,
                    (IsSpanish() ? "Barrera Arcana en recarga: " : LNE_Localization.English("Arcane Barrier cooldown: ")) + Mathf.CeilToInt(wait) + " s.");
                return;
            }
            if (!CanPayAbilityCost(player, BarrierCastEitrCost))
            {
                ShowNoEitr(player, GetEffectiveAbilityCost(player, BarrierCastEitrCost));
                return;
            }

            if (!SpendAbilityEitr(player, BarrierCastEitrCost)) return;
            _barrierCooldownUntil = Time.time + BarrierCooldown;
            // Duration is based on tiers above the unlock threshold, floored at 0.
            float duration = GetBarrierDuration(Mathf.Max(0, tier - BarrierRequiredBossTier));
            ApplyBarrier(player, false, duration);
            PlayArcaneBarrierCastAnimation(player);
            LNE_HighElfArcaneNetworkRelay relay = player.GetComponent<LNE_HighElfArcaneNetworkRelay>();
            relay?.BroadcastBarrier(SafePlayerId(player), false, duration);

            // From the shared-barrier tier, each living player within BarrierShareRadius who
            // passes IsConfirmedOptionalAlly gets an ally barrier with the same duration, and that
            // barrier is broadcast too.
            int sharedAllies = 0;
            if (tier >= SharedBarrierRequiredBossTier)
            {
                List<Player> all = Player.GetAllPlayers();
                if (all != null)
                {
                    float rangeSq = BarrierShareRadius * BarrierShareRadius;
                    foreach (Player other in all)
                    {
                        if (other == null || other == player || other.IsDead()) continue;
                        if ((other.transform.position - player.transform.position).sqrMagnitude > rangeSq) continue;
                        if (!IsConfirmedOptionalAlly(player, other)) continue;
                        ApplyBarrier(other, true, duration);
                        relay?.BroadcastBarrier(SafePlayerId(other), true, duration);
                        sharedAllies++;
                    }
                }
            }

            string alliesText = sharedAllies > 0 ? (IsSpanish() ? " Aliados protegidos: " + sharedAllies + "." : LNE_Localization.English(" Allies protected: ") + sharedAllies + ".") : "";
            player.Message(MessageHud.MessageType.Center,
                (IsSpanish() ? "Barrera Arcana activada." : LNE_Localization.English("Arcane Barrier activated.")) + alliesText);
        }

        /// <summary>
        /// Plays a cast gesture whose spark and land timings are 30% and 62% of the cast clip
        /// length, or 0.12 s and 0.3 s without a clip. The clip is skipped while a charge graph
        /// drives this player's animator.
        /// </summary>
        internal static void PlayArcaneBarrierCastAnimation(Player player)
        {
            if (player == null) return;
            try
            {
                float clipLength = 0f;
                bool chargeGraphActive = ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual chargeVisual) &&
                                         chargeVisual != null && chargeVisual.HasGraph;
                if (!chargeGraphActive)
                {
                    AnimationClip clip = LNE_RaceOneShotAnimation.FindClip(BarrierCastClipNames);
                    if (clip != null && LNE_RaceOneShotAnimation.Play(player, clip, true, 1f, 0.12f, 0.3f, true)) clipLength = clip.length;
                }
                float sparkDelay = clipLength > 0f ? clipLength * 0.3f : 0.12f;
                float landDelay = clipLength > 0f ? clipLength * 0.62f : 0.3f;
                LNE_VfxCastGesture gesture = LNE_VfxCastGesture.Begin(player.transform, LNE_HighElfArcaneVfx.BarrierCastSpark(),
                    sparkDelay, landDelay, LNE_HighElfArcaneVfx.PaintBarrierCastSpark, LNE_HighElfArcaneVfx.BarrierCastLand);
                if (gesture != null)
                {
                    // Only the first self-barrier visual is held until landing + 1.6 s, and it is
                    // revealed when the gesture lands. Ally visuals are skipped.
                    foreach (LNE_HighElfArcaneBarrierVisual barrierVisual in player.GetComponentsInChildren<LNE_HighElfArcaneBarrierVisual>(true))
                    {
                        if (barrierVisual == null || barrierVisual.AllyVersion) continue;
                        if (barrierVisual.Hold(landDelay + 1.6f)) gesture.Landed += barrierVisual.Reveal;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles a barrier broadcast from another client. Player IDs this client cannot match to
        /// a loaded player are ignored.
        /// </summary>
        internal static void ApplyRemoteBarrier(long targetPlayerId, bool allyVersion, float duration)
        {
            if (targetPlayerId == 0L) return;
            Player target = FindPlayerById(targetPlayerId);
            if (target == null) return;
            ApplyBarrier(target, allyVersion, duration);
        }

        internal static void RemoveRemoteBarrier(long targetPlayerId)
        {
            if (targetPlayerId == 0L) return;
            Player target = FindPlayerById(targetPlayerId);
            if (target != null) RemoveBarrier(target, false, true);
        }

        /// <summary>
        /// If a live self barrier exists and an ally barrier arrives, the self barrier is kept and
        /// only its visuals are refreshed. Otherwise any live barrier is extended to the later
        /// deadline and refilled to full durability for the new version.
        /// </summary>
        private static void ApplyBarrier(Player target, bool allyVersion, float duration)
        {
            if (target == null) return;
            long id = SafePlayerId(target);
            if (id == 0L) return;
            float until = Time.time + Mathf.Max(0.1f, duration);
            float durability = GetBarrierDurability(target, allyVersion);
            if (ActiveBarriers.TryGetValue(id, out BarrierState existing) && existing != null && existing.Until > Time.time)
            {
                if (!existing.AllyVersion && allyVersion)
                {
                    SpawnOrRefreshBarrierVisual(target, existing.AllyVersion, Mathf.Max(0.1f, existing.Until - Time.time));
                    RefreshBarrierVisualDurability(target, existing);
                    return;
                }
                existing.Until = Mathf.Max(existing.Until, until);
                existing.AllyVersion = allyVersion;
                existing.MaximumDurability = durability;
                existing.RemainingDurability = durability;
            }
            else
            {
                ActiveBarriers[id] = new BarrierState
                {
                    Until = until,
                    AllyVersion = allyVersion,
                    MaximumDurability = durability,
                    RemainingDurability = durability,
                };
            }
            // The native shield is applied with the record's remaining time and maximum
            // durability. That step happens only on the target's owning client, see
            // ApplyNativeBarrierStatus.
            SpawnOrRefreshBarrierVisual(target, allyVersion, duration);
            if (ActiveBarriers.TryGetValue(id, out BarrierState state) && state != null)
            {
                ApplyNativeBarrierStatus(target, state.AllyVersion, Mathf.Max(0.1f, state.Until - Time.time), state.MaximumDurability);
                RefreshBarrierVisualDurability(target, state);
            }
        }

        /// <summary>
        /// Only the owner adds the SE_Shield. The templates are re-registered first in case
        /// ObjectDB was rebuilt. Once the new shield is added, the opposite variant is removed.
        /// </summary>
        private static void ApplyNativeBarrierStatus(Player target, bool allyVersion, float duration, float durability)
        {
            if (target == null || target.GetSEMan() == null) return;
            if (target.m_nview == null || !target.m_nview.IsValid() || !target.m_nview.IsOwner()) return;
            RegisterArcaneBarrierStatuses(ObjectDB.instance);
            int hash = allyVersion ? AllyBarrierStatusHash : BarrierStatusHash;
            SE_Shield shield = LNE_NativeShieldStatusFactory.AddToPlayer(target, hash, Mathf.Max(0.1f, duration), Mathf.Max(1f, durability));
            int otherHash = allyVersion ? BarrierStatusHash : AllyBarrierStatusHash;
            if (shield != null) LNE_NativeShieldStatusFactory.RemoveFromPlayer(target, otherHash);
        }

        private static bool HasNativeBarrier(Player player)
        {
            return LNE_NativeShieldStatusFactory.FindOnPlayer(player, BarrierStatusHash) != null ||
                   LNE_NativeShieldStatusFactory.FindOnPlayer(player, AllyBarrierStatusHash) != null;
        }

        /// <summary>
        /// Durability is looked up by the target's own tier, not the caster's, and has a floor of
        /// 1. A player without the race gets tier 0.
        /// </summary>
        private static float GetBarrierDurability(Player target, bool allyVersion)
        {
            int tier = target == null ? 0 : GetBossTier(target);
            tier = Mathf.Clamp(tier, 0, BarrierDurabilityByTier.Length - 1);
            float durability = LNE_HighElfArcaneConfig.TierValue(LNE_HighElfArcaneConfig.BarrierDurability, tier, BarrierDurabilityByTier[tier]);
            if (allyVersion) durability *= AllyDurabilityMultiplier;
            return Mathf.Max(1f, durability);
        }

        /// <summary>
        /// The clamp's upper bound is never below the base, so a maximum set lower than the base
        /// still yields the base duration.
        /// </summary>
        private static float GetBarrierDuration(int tier)
        {
            return Mathf.Clamp(BarrierDurationBase + Mathf.Max(0, tier) * BarrierDurationPerBoss,
                BarrierDurationBase, Mathf.Max(BarrierDurationBase, BarrierDurationMaximum));
        }

        /// <summary>
        /// Passes remaining / maximum in the range 0–1 to the first barrier visual. A maximum near
        /// zero gives 0.
        /// </summary>
        private static void RefreshBarrierVisualDurability(Player player, BarrierState state)
        {
            if (player == null || state == null) return;
            float ratio = state.MaximumDurability <= 0.001f ? 0f : Mathf.Clamp01(state.RemainingDurability / state.MaximumDurability);
            LNE_HighElfArcaneBarrierVisual visual = player.GetComponentInChildren<LNE_HighElfArcaneBarrierVisual>(true);
            if (visual != null) visual.SetDurabilityRatio(ratio);
        }

        private static bool TryGetBarrier(Player player, out BarrierState state)
        {
            state = null;
            long id = SafePlayerId(player);
            if (id == 0L || !ActiveBarriers.TryGetValue(id, out state) || state == null) return false;
            if (state.Until <= Time.time)
            {
                ActiveBarriers.Remove(id);
                state = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always clears the record and both native shields. Then it can broadcast a break, spawn
        /// the break effect, and destroy every barrier visual under the player.
        /// </summary>
        private static void RemoveBarrier(Player player, bool broadcastBreak = false, bool spawnBreakVisual = false)
        {
            if (player == null) return;
            long id = SafePlayerId(player);
            if (id != 0L) ActiveBarriers.Remove(id);
            LNE_NativeShieldStatusFactory.RemoveFromPlayer(player, BarrierStatusHash);
            LNE_NativeShieldStatusFactory.RemoveFromPlayer(player, AllyBarrierStatusHash);
            if (broadcastBreak && id != 0L)
            {
                LNE_HighElfArcaneNetworkRelay relay = player.GetComponent<LNE_HighElfArcaneNetworkRelay>();
                relay?.BroadcastBarrierBreak(id);
            }
            if (spawnBreakVisual) SpawnArcaneBarrierBreakVisual(player);
            LNE_HighElfArcaneBarrierVisual[] visuals = player.GetComponentsInChildren<LNE_HighElfArcaneBarrierVisual>(true);
            if (visuals == null) return;
            foreach (LNE_HighElfArcaneBarrierVisual visual in visuals)
            {
                if (visual != null) UnityEngine.Object.Destroy(visual.gameObject);
            }
        }

        /// <summary>
        /// Reuses the first existing barrier visual, switching its variant and duration. Otherwise
        /// it creates a child object named by variant.
        /// </summary>
        private static void SpawnOrRefreshBarrierVisual(Player player, bool allyVersion, float duration)
        {
            if (player == null) return;
            LNE_HighElfArcaneBarrierVisual visual = player.GetComponentInChildren<LNE_HighElfArcaneBarrierVisual>(true);
            if (visual != null)
            {
                visual.Refresh(allyVersion, duration);
                return;
            }
            GameObject go = new GameObject(allyVersion ? "LNE_HighElfArcaneBarrier_Ally" : "LNE_HighElfArcaneBarrier_Self");
            go.transform.SetParent(player.transform, false);
            go.AddComponent<LNE_HighElfArcaneBarrierVisual>().Refresh(allyVersion, duration);
        }

        /// <summary>
        /// Party or guild membership counts first, even with PvP on. Otherwise a player counts as
        /// an ally only when neither player has PvP enabled.
        /// </summary>
        private static bool IsConfirmedOptionalAlly(Player caster, Player target)
        {
            if (caster == null || target == null || caster == target) return false;
            if (IsSameGroupsParty(target) || IsSameGuild(target)) return true;
            return !caster.IsPVPEnabled() && !target.IsPVPEnabled();
        }

        internal static bool IsLocalPartyMember(Player target) => IsSameGroupsParty(target);

        internal static bool IsLocalGuildMember(Player target) => IsSameGuild(target);

        /// <summary>
        /// Queries an optional party API by reflection. The target matches by equality with its
        /// PlayerReference, or by exact name. Any failure means not in the party.
        /// </summary>
        private static bool IsSameGroupsParty(Player target)
        {
            try
            {
                Type api = FindOptionalApiType("Groups.API", "groups");
                if (api == null || !OptionalApiReportsLoaded(api)) return false;
                MethodInfo groupPlayers = api.GetMethod("GroupPlayers", BindingFlags.Static | BindingFlags.Public);
                if (groupPlayers == null) return false;
                if (!(groupPlayers.Invoke(null, null) is IEnumerable members)) return false;

                Type referenceType = api.Assembly.GetType("Groups.PlayerReference", false);
                object targetReference = null;
                if (referenceType != null)
                {
                    MethodInfo fromPlayer = referenceType.GetMethod("fromPlayer", BindingFlags.Static | BindingFlags.Public,
                        null, new[] { typeof(Player) }, null);
                    if (fromPlayer != null) targetReference = fromPlayer.Invoke(null, new object[] { target });
                }
                string targetName = SafePlayerName(target);
                foreach (object member in members)
                {
                    if (member == null) continue;
                    if (targetReference != null && member.Equals(targetReference)) return true;
                    string memberName = ReadStringFieldOrProperty(member, "name");
                    if (!string.IsNullOrWhiteSpace(targetName) && string.Equals(memberName, targetName, StringComparison.Ordinal)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Compares guilds by reference, by Equals, by a positive General.id, then by exact
        /// non-empty name. Any failure means not in the same guild.
        /// </summary>
        private static bool IsSameGuild(Player target)
        {
            try
            {
                Type api = FindOptionalApiType("Guilds.API", "guilds");
                if (api == null || !OptionalApiReportsLoaded(api)) return false;
                MethodInfo getOwnGuild = api.GetMethod("GetOwnGuild", BindingFlags.Static | BindingFlags.Public);
                MethodInfo getPlayerGuild = api.GetMethod("GetPlayerGuild", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(Player) }, null);
                if (getOwnGuild == null || getPlayerGuild == null) return false;

                object ownGuild = getOwnGuild.Invoke(null, null);
                object targetGuild = getPlayerGuild.Invoke(null, new object[] { target });
                if (ownGuild == null || targetGuild == null) return false;
                if (ownGuild == targetGuild || ownGuild.Equals(targetGuild)) return true;

                int ownId = ReadNestedInt(ownGuild, "General", "id");
                int targetId = ReadNestedInt(targetGuild, "General", "id");
                if (ownId > 0 && targetId > 0 && ownId == targetId) return true;

                string ownName = ReadStringFieldOrProperty(ownGuild, "Name");
                string targetName = ReadStringFieldOrProperty(targetGuild, "Name");
                return !string.IsNullOrWhiteSpace(ownName) && string.Equals(ownName, targetName, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// The first pass looks only in assemblies whose names contain the hint; the second pass
        /// looks in all. This assembly and any with "Marketplace" in the name are always skipped.
        /// </summary>
        private static Type FindOptionalApiType(string fullName, string assemblyHint)
        {
            Assembly self = typeof(LNE_HighElfArcaneMasterySystem).Assembly;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == null || assembly == self) continue;
                string name = assembly.GetName().Name ?? "";
                if (name.IndexOf("Marketplace", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (name.IndexOf(assemblyHint, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == null || assembly == self) continue;
                string name = assembly.GetName().Name ?? "";
                if (name.IndexOf("Marketplace", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// An API without an IsLoaded method is treated as loaded. One that has it must return a
        /// bool true.
        /// </summary>
        private static bool OptionalApiReportsLoaded(Type apiType)
        {
            if (apiType == null) return false;
            try
            {
                MethodInfo isLoaded = apiType.GetMethod("IsLoaded", BindingFlags.Static | BindingFlags.Public);
                if (isLoaded == null) return true;
                object result = isLoaded.Invoke(null, null);
                return result is bool loaded && loaded;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads a field or property of that name, public or private, as a string. It returns an
        /// empty string when there is none or the read throws.
        /// </summary>
        private static string ReadStringFieldOrProperty(object instance, string name)
        {
            if (instance == null || string.IsNullOrWhiteSpace(name)) return "";
            Type type = instance.GetType();
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance)?.ToString() ?? "";
            }
            catch { }
            try
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanRead) return property.GetValue(instance, null)?.ToString() ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Reads container.value through fields or properties. Accepts an int directly or parses
        /// its string form. Returns 0 when anything is missing.
        /// </summary>
        private static int ReadNestedInt(object instance, string containerName, string valueName)
        {
            if (instance == null) return 0;
            object container = null;
            Type type = instance.GetType();
            try
            {
                FieldInfo field = type.GetField(containerName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) container = field.GetValue(instance);
            }
            catch { }
            if (container == null)
            {
                try
                {
                    PropertyInfo property = type.GetProperty(containerName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (property != null && property.CanRead) container = property.GetValue(instance, null);
                }
                catch { }
            }
            if (container == null) return 0;

            try
            {
                Type containerType = container.GetType();
                FieldInfo valueField = containerType.GetField(valueName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (valueField != null)
                {
                    object raw = valueField.GetValue(container);
                    if (raw is int direct) return direct;
                    if (int.TryParse(raw?.ToString(), out int parsed)) return parsed;
                }
                PropertyInfo valueProperty = containerType.GetProperty(valueName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (valueProperty != null && valueProperty.CanRead)
                {
                    object raw = valueProperty.GetValue(container, null);
                    if (raw is int direct) return direct;
                    if (int.TryParse(raw?.ToString(), out int parsed)) return parsed;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Sets a mask bit for each boss with progress, then converts the mask to a tier with
        /// LNE_RaceProgression and clamps it to 0–8. Players without the race are always tier 0.
        /// </summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null || !HasHighElfRace(player))
            {
                return 0;
            }

            int mask = 0;
            foreach (BossProgressDef def in BossProgress)
            {
                if (HasProgress(player, def)) mask |= LNE_RaceProgression.MaskBit(def.Tier);
            }
            return Mathf.Clamp(LNE_RaceProgression.TierFromMask(mask), 0, 8);
        }

        /// <summary>
        /// The costs shown are tier-scaled estimates. FullChargeCost is the raw base × 2 at full
        /// charge, which equals the base paid when charging starts plus the full surcharge paid on
        /// release.
        /// </summary>
        internal static CompendiumStats GetCompendiumStats(Player player)
        {
            int tier = GetBossTier(player);
            ProjectileStats projectile = GetProjectileStats(tier, player);
            return new CompendiumStats
            {
                ProjectileKey = ProjectileKey.ToString(),
                BarrierKey = BarrierKey.ToString(),
                ProjectileCost = GetEffectiveAbilityCost(player, projectile.RawEitrCost),
                ProjectileCooldown = ProjectileCooldown,
                ProjectileRadius = projectile.Radius,
                ProjectileTargets = projectile.PierceTargets,
                BarrierCost = GetEffectiveAbilityCost(player, BarrierCastEitrCost),
                BarrierCooldown = BarrierCooldown,
                BarrierDuration = GetBarrierDuration(Mathf.Max(0, tier - BarrierRequiredBossTier)),
                BarrierDurability = GetBarrierDurability(player, false),
                ShareRadius = BarrierShareRadius,
                AllyDurabilityMultiplier = AllyDurabilityMultiplier,
                BarrierTier = BarrierRequiredBossTier,
                SharedBarrierTier = SharedBarrierRequiredBossTier,
                BreakdownDuration = ArcaneBreakdownDuration,
                BreakdownDamageMultiplier = ArcaneBreakdownDamageTakenMultiplier,
                FullChargeTime = ChargeFullTime,
                FullChargeCost = GetEffectiveAbilityCost(player, projectile.RawEitrCost * (1f + ChargeExtraCostAtFull)),
                OverloadSelfFraction = OverloadSelfDamageFraction,
                OverloadAllyFraction = OverloadAllyDamageFraction,
                OverloadRadius = OverloadAllyRadius,
            };
        }

        internal static float GetArcaneReserveForCompendium(Player player)
        {
            return GetArcaneReserve(GetBossTier(player));
        }

        /// <summary>
        /// Reports current eitr clamped to the tier reserve, so extra eitr from other sources is
        /// not shown.
        /// </summary>
        internal static float GetArcaneCurrentForCompendium(Player player)
        {
            if (player == null || !HasHighElfRace(player)) return 0f;
            return Mathf.Clamp(player.GetEitr(), 0f, GetArcaneReserveForCompendium(player));
        }

        internal static bool IsArcaneBarrierUnlockedForCompendium(Player player)
        {
            return GetBossTier(player) >= BarrierRequiredBossTier;
        }

        /// <summary>
        /// Credit comes from either this system's own key or the second key held in the definition.
        /// </summary>
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            if (player == null || def == null) return false;
            return HasPersonalProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey);
        }

        private static bool HasPersonalProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            return player.m_customData.TryGetValue(key, out string raw) &&
                   !string.IsNullOrWhiteSpace(raw) && raw != "0" &&
                   !raw.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Deep North key is delegated to LNE_DeepNorthProgress. Other keys are searched in the
        /// comma-separated "VV_PrivateKeys" custom-data entry, trimmed and case-insensitive.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string serialized) ||
                    string.IsNullOrWhiteSpace(serialized)) return false;
                string[] values = serialized.Split(',');
                foreach (string value in values)
                    if (string.Equals(value?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        private static BossProgressDef FindBossProgress(Character character)
        {
            if (character == null) return null;

            string raw;
            // Uses the game's prefab-name helper. If it throws, the object name with a trailing
            // "(Clone)" removed is used instead.
            try { raw = Utils.GetPrefabName(character.gameObject); }
            catch { raw = CleanName(character.gameObject != null ? character.gameObject.name : ""); }

            foreach (BossProgressDef def in BossProgress)
            {
                foreach (string boss in def.BossPrefabs)
                {
                    if (string.Equals(boss, raw, StringComparison.OrdinalIgnoreCase)) return def;
                }
            }
            return null;
        }

        private static void ShowBossProgressMessage(Player player, BossProgressDef boss)
        {
            if (player == null || boss == null) return;
            float reserve = GetArcaneReserve(boss.Tier);
            string unlocked = "";
            if (boss.Tier == BarrierRequiredBossTier)
            {
                unlocked = IsSpanish()
                    ? " Has desbloqueado Barrera Arcana [" + BarrierKey + "]."
                    : LNE_Localization.English(" You unlocked Arcane Barrier [H].").Replace("[H]", "[" + BarrierKey + "]");
            }
            // The shared-barrier message appears on whichever threshold is higher. With defaults 2
            // and 5, it appears when tier 5 is earned.
            if (boss.Tier == Math.Max(BarrierRequiredBossTier, SharedBarrierRequiredBossTier))
            {
                unlocked += IsSpanish()
                    ? " Tu Barrera Arcana ahora también protege a los aliados cercanos."
                    : LNE_Localization.English(" Your Arcane Barrier now also protects nearby allies.");
            }
            if (boss.Tier == 8)
            {
                unlocked += IsSpanish()
                    ? " Tu Proyectil Arcano ha alcanzado su forma superior."
                    : LNE_Localization.English(" Your Arcane Projectile reached its greater form.");
            }
            player.Message(MessageHud.MessageType.Center,
                (IsSpanish() ? "Maestría Arcana: " + boss.SpanishName + " ha elevado tu linaje. Reserva innata: " + reserve.ToString("0") + " Eitr."
                             : LNE_Localization.English("Arcane Mastery: ") + LNE_Localization.English(boss.EnglishName) + LNE_Localization.English(" strengthened your lineage. Innate reserve: ") + reserve.ToString("0") + " Eitr.") + unlocked);
        }

        /// <summary>
        /// There are three independent checks, each in its own try: an active race status effect,
        /// the equipped race item, and the race prefab string in the ZDO. The ZDO string is read
        /// for any player with a valid view, so it can still match when the first two do not.
        /// </summary>
        internal static bool HasHighElfRace(Player player)
        {
            if (player == null) return false;

            try
            {
                if (player.GetSEMan() != null)
                {
                    foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
                    {
                        if (se == null) continue;
                        if (se == EffectRegister.highElfRaceEffect) return true;
                        if (string.Equals(se.name, RaceEffectName, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }

            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData raceItem = equipment != null ? equipment.CurrentRaceItem : null;
                if (raceItem?.m_dropPrefab != null && SameName(raceItem.m_dropPrefab.name, RacePrefabName))
                {
                    return true;
                }
            }
            catch { }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string replicated = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (SameName(replicated, RacePrefabName))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        internal static bool CanProjectileDamage(Player attacker, Character target)
        {
            return CanDamage(attacker, target);
        }

        /// <summary>
        /// Dead targets, the attacker themself and tamed creatures are excluded. Other players are
        /// valid targets only when both sides have PvP enabled; non-player characters always are.
        /// </summary>
        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null || target == attacker || target.IsDead()) return false;
            if (IsTamedSafe(target)) return false;

            Player targetPlayer = target as Player;
            if (targetPlayer == null) return true;

            try { return attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled(); }
            catch { return false; }
        }

        /// <summary>
        /// Calls IsTamed directly. If that throws, it invokes IsTamed by reflection on the runtime
        /// type and returns false on any further failure.
        /// </summary>
        private static bool IsTamedSafe(Character character)
        {
            if (character == null) return false;
            try { return character.IsTamed(); }
            catch
            {
                try
                {
                    MethodInfo method = AccessTools.Method(character.GetType(), "IsTamed", Type.EmptyTypes, null);
                    object value = method?.Invoke(character, null);
                    return value is bool asBool && asBool;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each UI check is wrapped on its own, so if one throws the remaining checks still run.
        /// </summary>
        private static bool GameplayInputBlocked()
        {
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; }
            catch { }

            try { if (Console.IsVisible() || Menu.IsVisible()) return true; }
            catch { }

            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; }
            catch { }
            try { if (Minimap.IsOpen()) return true; }
            catch { }

            return false;
        }

        /// <summary>
        /// Player ID 0 means "no valid player" everywhere in this class. Lookups and writes in the
        /// dictionaries are skipped when it appears.
        /// </summary>
        private static long SafePlayerId(Player player)
        {
            if (player == null) return 0L;
            try { return player.GetPlayerID(); }
            catch { return 0L; }
        }

        private static string SafePlayerName(Player player)
        {
            if (player == null) return "";
            try { return player.GetPlayerName() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Linear search over all loaded players. It returns null for an ID not present on this
        /// client.
        /// </summary>
        private static Player FindPlayerById(long id)
        {
            if (id == 0L) return null;
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return null;
            foreach (Player player in players)
            {
                if (player != null && SafePlayerId(player) == id) return player;
            }
            return null;
        }

        private static void ShowNoEitr(Player player, float needed)
        {
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                (IsSpanish() ? "Eitr insuficiente. Necesitas aproximadamente " : LNE_Localization.English("Not enough Eitr. You need approximately ")) + Mathf.CeilToInt(needed) + ".");
        }

        /// <summary>
        /// Expired keys are collected first and removed afterwards, because a Dictionary cannot be
        /// changed while it is being enumerated. Native shields are removed only for players still
        /// loaded.
        /// </summary>
        private static void CleanupExpiredState()
        {
            if (ActiveBarriers.Count > 0)
            {
                List<long> expired = new List<long>();
                foreach (var pair in ActiveBarriers)
                {
                    if (pair.Value == null || pair.Value.Until <= Time.time)
                        expired.Add(pair.Key);
                }
                foreach (long playerId in expired)
                {
                    Player player = FindPlayerById(playerId);
                    if (player != null)
                    {
                        LNE_NativeShieldStatusFactory.RemoveFromPlayer(player, BarrierStatusHash);
                        LNE_NativeShieldStatusFactory.RemoveFromPlayer(player, AllyBarrierStatusHash);
                    }
                    ActiveBarriers.Remove(playerId);
                }
            }

            if (ArcaneBreakdownUntil.Count > 0)
            {
                List<long> expired = new List<long>();
                foreach (var pair in ArcaneBreakdownUntil)
                    if (pair.Value <= Time.time) expired.Add(pair.Key);
                foreach (long playerId in expired) ArcaneBreakdownUntil.Remove(playerId);
            }
        }

        // ---------------------------------------------------------------
        // HUD ARCANO inferior
        // ---------------------------------------------------------------
        private static void EnsureArcaneHud()
        {
            // Built once under Hud.instance, and only after the game HUD exists. The root sits at
            // bottom-centre, 150 px up, 430×78 px, and starts hidden.
            if (_arcaneHudRoot != null || Hud.instance == null) return;

            _arcaneHudRoot = new GameObject("LNE_HighElfArcaneMasteryHUD");
            _arcaneHudRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform root = _arcaneHudRoot.AddComponent<RectTransform>();
            root.anchorMin = new Vector2(0.5f, 0f);
            root.anchorMax = new Vector2(0.5f, 0f);
            root.pivot = new Vector2(0.5f, 0f);
            root.sizeDelta = new Vector2(430f, 78f);
            root.anchoredPosition = new Vector2(0f, 150f);

            GameObject hudPanel = CreateHudRect(_arcaneHudRoot.transform, "Panel", Vector2.zero, new Vector2(430f, 78f));
            Image panel = hudPanel.AddComponent<Image>();
            panel.raycastTarget = false;
            panel.preserveAspect = false;
            Sprite panelSprite = LNE_EmbeddedIconLoader.LoadSprite(PanelFrameFileName);
            if (panelSprite != null)
            {
                panel.sprite = panelSprite;
                panel.type = Image.Type.Simple;
                panel.color = Color.white;
            }
            else
            {
                panel.color = new Color(0.006f, 0.018f, 0.043f, 0.98f);
                Outline panelLine = hudPanel.AddComponent<Outline>();
                panelLine.effectColor = new Color(0.14f, 0.44f, 0.7f, 0.86f);
                panelLine.effectDistance = new Vector2(2f, -2f);
            }

            _arcaneHudTierText = CreateHudText(hudPanel.transform, "Tier",
                new Vector2(-52f, 57f), new Vector2(210f, 14f), 11, TextAnchor.MiddleCenter,
                new Color(0.72f, 0.86f, 1f, 1f));
            _arcaneHudReserveText = CreateHudText(hudPanel.transform, "Reserve",
                new Vector2(-52f, 39f), new Vector2(210f, 16f), 13, TextAnchor.MiddleCenter,
                new Color(0.9f, 0.96f, 1f, 1f));

            GameObject reserveTrack = CreateHudRect(hudPanel.transform, "ReserveTrack",
                new Vector2(-52f, 10f), new Vector2(222f, 28f));
            Image reserveTrackImage = reserveTrack.AddComponent<Image>();
            reserveTrackImage.raycastTarget = false;
            Sprite trackSprite = LNE_EmbeddedIconLoader.LoadSprite(ArcaneBarFrameFileName);
            if (trackSprite != null)
            {
                reserveTrackImage.sprite = trackSprite;
                reserveTrackImage.type = Image.Type.Simple;
                reserveTrackImage.color = Color.white;
            }
            else
            {
                reserveTrackImage.color = new Color(0.004f, 0.012f, 0.03f, 0.98f);
                Outline trackLine = reserveTrack.AddComponent<Outline>();
                trackLine.effectColor = new Color(0.12f, 0.38f, 0.65f, 0.9f);
                trackLine.effectDistance = new Vector2(1f, -1f);
            }

            // The fill lives inside a mask inset 9 px horizontally and 7 px vertically. Its width
            // is driven by anchorMax.x, so the artwork is clipped, not stretched, as the reserve
            // drops.
            GameObject fillClip = CreateHudStretch(reserveTrack.transform, "ReserveFillClip", new Vector2(9f, 7f), new Vector2(-9f, -7f));
            fillClip.AddComponent<RectMask2D>();
            GameObject fillObject = CreateHudStretch(fillClip.transform, "ReserveFill", Vector2.zero, Vector2.zero);
            _arcaneHudFillRect = fillObject.GetComponent<RectTransform>();
            _arcaneHudFillRect.anchorMin = new Vector2(0f, 0f);
            _arcaneHudFillRect.anchorMax = new Vector2(0f, 1f);
            _arcaneHudFillRect.pivot = new Vector2(0f, 0.5f);
            _arcaneHudFillRect.offsetMin = Vector2.zero;
            _arcaneHudFillRect.offsetMax = Vector2.zero;
            _arcaneHudFillRect.sizeDelta = Vector2.zero;
            _arcaneHudFill = fillObject.AddComponent<Image>();
            _arcaneHudFill.raycastTarget = false;
            _arcaneHudFill.type = Image.Type.Simple;
            _arcaneHudFill.sprite = LNE_EmbeddedIconLoader.LoadSprite(BarFillFileName);
            _arcaneHudFill.preserveAspect = false;
            _usesArcaneBarFillArt = _arcaneHudFill.sprite != null;
            _arcaneHudFill.color = new Color(0.27f, 0.64f, 0.86f, 0.94f);

            _arcaneHudBarrierText = CreateHudText(hudPanel.transform, "BarrierDurability",
                new Vector2(-52f, 0f), new Vector2(210f, 12f), 10, TextAnchor.MiddleCenter,
                new Color(0.68f, 0.84f, 0.96f, 1f));

            CreateHudAbilitySlot(hudPanel.transform, "Projectile",
                new Vector2(92f, 13f), ProjectileIconFileName, ProjectileKey.ToString(),
                out _arcaneHudProjectileIcon, out _arcaneHudProjectileCooldownText);
            CreateHudAbilitySlot(hudPanel.transform, "Barrier",
                new Vector2(157f, 13f), BarrierIconFileName, BarrierKey.ToString(),
                out _arcaneHudBarrierIcon, out _arcaneHudBarrierCooldownText);

            // Passes the root to the compact HUD helper, then hides it. UpdateArcaneHud decides
            // when it is shown.
            LNE_CompactRaceHud.Configure(_arcaneHudRoot, "HighElf");
            _arcaneHudRoot.SetActive(false);
        }

        /// <summary>
        /// Refreshes at most every 0.1 s. It is shown only for a living High Elf, and only while
        /// the ShowHud setting is unset or true.
        /// </summary>
        private static void UpdateArcaneHud(Player player)
        {
            if (_arcaneHudRoot == null || player == null) return;
            if (Time.time < _nextHudUpdate) return;
            _nextHudUpdate = Time.time + 0.1f;

            bool show = !player.IsDead() && HasHighElfRace(player) &&
                        (LNE_HighElfArcaneConfig.ShowHud == null || LNE_HighElfArcaneConfig.ShowHud.Value);
            if (_arcaneHudRoot.activeSelf != show) _arcaneHudRoot.SetActive(show);
            if (!show) return;

            int tier = GetBossTier(player);
            // The reserve maximum has a floor of 1, so the ratio never divides by zero. Eitr above
            // the reserve shows as a full bar.
            float reserveMax = Mathf.Max(1f, GetArcaneReserve(tier));
            float reserveCurrent = Mathf.Clamp(player.GetEitr(), 0f, reserveMax);
            float reserveRatio = Mathf.Clamp01(reserveCurrent / reserveMax);

            if (_arcaneHudFill != null)
            {
                if (_arcaneHudFillRect != null) _arcaneHudFillRect.anchorMax = new Vector2(reserveRatio, 1f);
                _arcaneHudFill.color = _usesArcaneBarFillArt
                    ? Color.white
                    : Color.Lerp(new Color(0.26f, 0.33f, 0.48f, 0.9f),
                                 new Color(0.3f, 0.78f, 0.88f, 0.96f), reserveRatio);
            }
            SetHudText(_arcaneHudReserveText,
                (IsSpanish() ? "RESERVA ARCANA  " : LNE_Localization.English("ARCANE RESERVE  "))
                + Mathf.FloorToInt(reserveCurrent) + " / " + Mathf.FloorToInt(reserveMax));

            // The tier is shown plus one, so tier 0 reads as level 1.
            SetHudText(_arcaneHudTierText,
                (IsSpanish() ? "DOMINIO ARCANO · NIVEL " : LNE_Localization.English("ARCANE MASTERY · TIER "))
                + (tier + 1));

            bool barrierActive = TryGetBarrier(player, out BarrierState barrier);
            if (barrierActive && barrier != null)
            {
                SetHudText(_arcaneHudBarrierText,
                    (IsSpanish() ? "BARRERA " : LNE_Localization.English("BARRIER "))
                    + Mathf.CeilToInt(barrier.RemainingDurability) + " / " + Mathf.CeilToInt(barrier.MaximumDurability));
            }
            else
            {
                SetHudText(_arcaneHudBarrierText, "");
            }
            SetHudText(_arcaneHudProjectileCooldownText,
                ProjectileKey + "\n" + FormatHudCooldown(_projectileCooldownUntil));
            // Below the unlock tier, the barrier slot shows a lock label instead of a cooldown.
            SetHudText(_arcaneHudBarrierCooldownText,
                BarrierKey + "\n" + (tier < BarrierRequiredBossTier
                    ? (IsSpanish() ? "BLOQ" : LNE_Localization.English("LOCK"))
                    : FormatHudCooldown(_barrierCooldownUntil)));

            // Icon alpha marks the state. The projectile is dimmed only when the reserve is empty.
            // The barrier shows 0.28 while locked, 0.72 when ready and idle, and 1 while active.
            SetHudIconAlpha(_arcaneHudProjectileIcon, reserveRatio > 0.001f ? 1f : 0.45f);
            SetHudIconAlpha(_arcaneHudBarrierIcon, tier >= BarrierRequiredBossTier ? (barrierActive ? 1f : 0.72f) : 0.28f);
        }

        /// <summary>
        /// Times above 0.05 s are rounded up. For example, 2.1 s left shows "3s", and anything less
        /// shows the ready label.
        /// </summary>
        private static string FormatHudCooldown(float until)
        {
            float wait = Mathf.Max(0f, until - Time.time);
            return wait > 0.05f ? Mathf.CeilToInt(wait) + "s" : (IsSpanish() ? "LISTO" : LNE_Localization.English("READY"));
        }

        /// <summary>
        /// Anchors and pivot are both at the parent's bottom centre, so position is measured up
        /// from that edge.
        /// </summary>
        private static GameObject CreateHudRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Stretches to fill the parent with the given insets. For example, (9,7)/(-9,-7) leaves 9
        /// px on the left and right and 7 px on the top and bottom.
        /// </summary>
        private static GameObject CreateHudStretch(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return go;
        }

        /// <summary>
        /// Bold built-in Arial with a black outline. Raycasts are off, so the HUD never takes mouse
        /// input.
        /// </summary>
        private static Text CreateHudText(Transform parent, string name, Vector2 position, Vector2 size,
            int fontSize, TextAnchor alignment, Color color)
        {
            GameObject go = CreateHudRect(parent, name, position, size);
            Text text = go.AddComponent<Text>();
            text.raycastTarget = false;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = alignment;
            text.color = color;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>
        /// A 56×52 slot with the icon above and a two-line key/state label below. The label starts
        /// in the ready state.
        /// </summary>
        private static void CreateHudAbilitySlot(Transform parent, string name, Vector2 position,
            string iconFileName, string key,
            out Image icon, out Text cooldownText)
        {
            GameObject slot = CreateHudRect(parent, name, position, new Vector2(56f, 52f));
            Image background = slot.AddComponent<Image>();
            background.raycastTarget = false;
            background.color = new Color(0.006f, 0.014f, 0.04f, 0.16f);

            GameObject iconObject = CreateHudRect(slot.transform, "Icon",
                new Vector2(0f, 12f), new Vector2(44f, 38f));
            icon = iconObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFileName);

            cooldownText = CreateHudText(slot.transform, "State",
                new Vector2(0f, 0f), new Vector2(56f, 18f), 9, TextAnchor.MiddleCenter,
                new Color(0.9f, 0.97f, 1f, 0.98f));
            cooldownText.text = key + "\n" + (IsSpanish() ? "LISTO" : LNE_Localization.English("READY"));
        }

        /// <summary>
        /// Assigns the text only when it changed, to avoid redundant text updates on every refresh.
        /// </summary>
        private static void SetHudText(Text text, string value)
        {
            if (text != null && text.text != value) text.text = value;
        }

        private static void SetHudIconAlpha(Image image, float alpha)
        {
            if (image == null) return;
            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }

        /// <summary>
        /// Tries the sprite shader and then an unlit colour shader. It returns null if neither
        /// exists or creation throws.
        /// </summary>
        private static Material CreateTransparentMaterial(Color color)
        {
            try
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Color");
                if (shader == null) return null;
                Material material = new Material(shader);
                material.color = color;
                return material;
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds a camera-facing particle sprite as a child, with its scale floored at 0.05. Nothing
        /// is added if the sprite cannot be loaded.
        /// </summary>
        private static void AddArcaneParticleSprite(GameObject parent, float scale, Color tint)
        {
            if (parent == null) return;
            Sprite sprite = LNE_EmbeddedIconLoader.LoadSprite(ArcaneParticleFileName);
            if (sprite == null) return;
            GameObject glow = new GameObject("ArcaneParticleGlow");
            glow.transform.SetParent(parent.transform, false);
            glow.transform.localPosition = Vector3.zero;
            glow.transform.localScale = Vector3.one * Mathf.Max(0.05f, scale);
            SpriteRenderer renderer = glow.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = tint;
            renderer.sortingOrder = 4;
        }

        private static void SpawnArcaneImpactVisual(Vector3 point, float radius, bool greater)
        {
            LNE_HighElfArcaneVfx.SpawnImpact(point, radius, greater, false);
        }

        private static void SpawnArcaneBarrierBreakVisual(Player player)
        {
            LNE_HighElfArcaneVfx.SpawnBarrierBreak(player);
        }

        private static void SpawnArcaneBreakdownVisual(Player player)
        {
            if (player == null) return;
            LNE_HighElfArcaneVfx.SpawnImpact(player.transform.position + Vector3.up * 1f, 1.1f, true, true);
        }

        // ---------------------------------------------------------------
        // RED
        // ---------------------------------------------------------------
        internal static string GetProjectileRpcName()
        {
            return RpcProjectileVisual;
        }

        internal static string GetBarrierRpcName()
        {
            return RpcBarrier;
        }

        internal static string GetBarrierBreakRpcName()
        {
            return RpcBarrierBreak;
        }

        /// <summary>
        /// Thirteen pipe-separated fields: start xyz, velocity xyz, diameter, lifetime, greater
        /// flag, homing turn/cone/range and pierce. Floats use round-trip "R" formatting with the
        /// invariant culture, so any client parses them the same way.
        /// </summary>
        internal static string SerializeProjectile(Vector3 start, Vector3 velocity, float diameter, float lifetime, bool greater, float homingTurn = 0f, float homingCone = 0f, float homingRange = 0f, int pierceTargets = 1)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return string.Join("|", new[]
            {
                start.x.ToString("R", inv),
                start.y.ToString("R", inv),
                start.z.ToString("R", inv),
                velocity.x.ToString("R", inv),
                velocity.y.ToString("R", inv),
                velocity.z.ToString("R", inv),
                diameter.ToString("R", inv),
                lifetime.ToString("R", inv),
                greater ? "1" : "0",
                homingTurn.ToString("R", inv),
                homingCone.ToString("R", inv),
                homingRange.ToString("R", inv),
                pierceTargets.ToString(inv),
            });
        }

        /// <summary>
        /// Needs all 13 fields, otherwise it returns the defaults 0/0/0/1. If any homing float
        /// fails to parse, all three reset to 0 and pierce stays 1, because pierce is parsed only
        /// after the homing values succeed.
        /// </summary>
        internal static void ReadProjectileHoming(string payload, out float homingTurn, out float homingCone, out float homingRange, out int pierceTargets)
        {
            homingTurn = 0f;
            homingCone = 0f;
            homingRange = 0f;
            pierceTargets = 1;
            string[] parts = string.IsNullOrEmpty(payload) ? null : payload.Split('|');
            if (parts == null || parts.Length < 13) return;
            if (!TryFloat(parts[9], out homingTurn) || !TryFloat(parts[10], out homingCone) || !TryFloat(parts[11], out homingRange))
            {
                homingTurn = 0f;
                homingCone = 0f;
                homingRange = 0f;
            }
            else if (!int.TryParse(parts[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out pierceTargets))
            {
                pierceTargets = 1;
            }
        }

        /// <summary>
        /// Reads the first nine fields only, so payloads with or without the homing tail both
        /// decode. Returns false on any number that fails to parse.
        /// </summary>
        internal static bool TryDeserializeProjectile(string payload, out Vector3 start, out Vector3 velocity, out float diameter, out float lifetime, out bool greater)
        {
            start = Vector3.zero;
            velocity = Vector3.zero;
            diameter = 0.34f;
            lifetime = ProjectileLifetime;
            greater = false;
            if (string.IsNullOrWhiteSpace(payload)) return false;
            string[] parts = payload.Split('|');
            if (parts.Length < 9) return false;
            if (!TryFloat(parts[0], out float startX) || !TryFloat(parts[1], out float startY) || !TryFloat(parts[2], out float startZ) ||
                !TryFloat(parts[3], out float velocityX) || !TryFloat(parts[4], out float velocityY) || !TryFloat(parts[5], out float velocityZ) ||
                !TryFloat(parts[6], out diameter) || !TryFloat(parts[7], out lifetime))
                return false;
            greater = parts[8] == "1";
            start = new Vector3(startX, startY, startZ);
            velocity = new Vector3(velocityX, velocityY, velocityZ);
            return true;
        }

        /// <summary>
        /// Layout is "id|0-or-1|duration" with invariant formatting.
        /// </summary>
        internal static string SerializeBarrier(long targetId, bool allyVersion, float duration)
        {
            return targetId.ToString(CultureInfo.InvariantCulture) + "|" + (allyVersion ? "1" : "0") + "|" +
                   duration.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rejects an ID of 0 and a non-positive duration, so a malformed payload never reaches
        /// ApplyRemoteBarrier.
        /// </summary>
        internal static bool TryDeserializeBarrier(string payload, out long targetId, out bool allyVersion, out float duration)
        {
            targetId = 0L;
            allyVersion = false;
            duration = 0f;
            if (string.IsNullOrWhiteSpace(payload)) return false;
            string[] parts = payload.Split('|');
            if (parts.Length < 3 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out targetId) ||
                !TryFloat(parts[2], out duration))
                return false;
            allyVersion = parts[1] == "1";
            return targetId != 0L && duration > 0f;
        }

        internal static string SerializeBarrierBreak(long targetId)
        {
            return targetId.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryDeserializeBarrierBreak(string payload, out long targetId)
        {
            return long.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out targetId) && targetId != 0L;
        }

        private static bool TryFloat(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Trims and removes one trailing "(Clone)", ignoring case, so spawned instances compare
        /// equal to their prefab name.
        /// </summary>
        private static string CleanName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string cleaned = value.Trim();
            if (cleaned.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(0, cleaned.Length - "(Clone)".Length).Trim();
            return cleaned;
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(CleanName(a), CleanName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats any selected language starting with "Spanish" or "es" as Spanish. Everything
        /// else, including a missing Localization, uses the English text.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string language = Localization.instance.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language) &&
                       (language.StartsWith("Spanish", StringComparison.OrdinalIgnoreCase) ||
                        language.StartsWith("es", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        internal static float GetChargeMaxDamageMultiplierForCompendium(int tier) =>
            ChargeMaxDamageByTier[Mathf.Clamp(tier, 0, ChargeMaxDamageByTier.Length - 1)];
        internal static float GetChargeOverloadTimeForCompendium(int tier) => ChargeOverloadTime(tier);
        internal static float GetProjectileDamageForCompendium(Player player) => GetProjectileStats(GetBossTier(player), player).Damage;

        // ---------------------------------------------------------------
        // CARGA DE PROYECTIL ARCANO
        // ---------------------------------------------------------------
        private static float ChargeAt(float held) => held < ChargeTapThreshold
            ? 0f
            : Mathf.Clamp01((held - ChargeTapThreshold) / Mathf.Max(0.1f, ChargeFullTime - ChargeTapThreshold));

        /// <summary>
        /// Phases run None → Charging (key pressed, base cost paid) → Releasing (key let go,
        /// surcharge paid) → None after the release length. Losing the ability to cast in any
        /// active phase cancels silently.
        /// </summary>
        private static void UpdateLocalArcaneCharge(Player player)
        {
            bool canCast = !player.IsDead() && HasHighElfRace(player);

            switch (_chargePhase)
            {
                case ArcaneChargePhase.None:
                    if (canCast && !GameplayInputBlocked() && Input.GetKeyDown(ProjectileKey))
                        TryBeginArcaneCharge(player);
                    break;

                case ArcaneChargePhase.Charging:
                    if (!canCast) { CancelArcaneCharge(player, false); break; }
                    // Right-click cancels with a message. Overload is checked before key release
                    // in the same frame, so holding until the overload time always overloads.
                    if (Input.GetMouseButtonDown(1) && !GameplayInputBlocked())
                    {
                        // Clic derecho mientras se carga: cancelar.
                        CancelArcaneCharge(player, true);
                        break;
                    }
                    float held = Time.time - _chargeStart;
                    if (held >= ChargeOverloadTime(_chargeTier))
                        OverloadArcaneCharge(player);
                    else if (!Input.GetKey(ProjectileKey))
                        BeginArcaneRelease(player, held);
                    break;

                case ArcaneChargePhase.Releasing:
                    if (!canCast) { CancelArcaneCharge(player, false); break; }
                    float since = Time.time - _chargeReleaseStart;
                    // Fires once, at 0.38 s into a clipped release or 0.05 s without a clip. The
                    // phase ends no sooner than 0.05 s after firing, even if the clip is shorter.
                    float fireAt = HasReleaseClipFor(player) ? ReleaseFireTime : ReleaseFireTimeNoClip;
                    if (!_chargeFired && since >= fireAt)
                    {
                        _chargeFired = true;
                        FireChargedArcaneProjectile(player);
                    }
                    float releaseLength = Mathf.Max(fireAt + 0.05f, ReleaseLengthFor(player));
                    if (_chargeFired && since >= releaseLength)
                        _chargePhase = ArcaneChargePhase.None;
                    break;
            }

            UpdateArcaneChargeBar(player);
        }

        /// <summary>
        /// Pays the full base cost up front and locks in the tier and base cost for the release.
        /// Then it starts the local visual and broadcasts "1;tier".
        /// </summary>
        private static void TryBeginArcaneCharge(Player player)
        {
            if (Time.time < _projectileCooldownUntil)
            {
                float wait = Mathf.Max(0f, _projectileCooldownUntil - Time.time);
                player.Message(MessageHud.MessageType.Center,
                    (IsSpanish() ? "Proyectil Arcano en recarga: " : LNE_Localization.English("Arcane Projectile cooldown: ")) + Mathf.CeilToInt(wait) + " s.");
                return;
            }

            int tier = GetBossTier(player);
            ProjectileStats stats = GetProjectileStats(tier, player);
            if (!CanPayAbilityCost(player, stats.RawEitrCost))
            {
                ShowNoEitr(player, GetEffectiveAbilityCost(player, stats.RawEitrCost));
                return;
            }

            if (!SpendAbilityEitr(player, stats.RawEitrCost)) return;
            _chargePhase = ArcaneChargePhase.Charging;
            _chargeStart = Time.time;
            _chargeTier = tier;
            _chargeBaseCost = stats.RawEitrCost;
            _chargeLevel = 0f;
            _chargeFired = false;
            StartArcaneChargeVisual(player, tier);
            BroadcastArcaneCharge(player, "1;" + tier.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Prices the surcharge for the charge level and scales the charge down when eitr is short.
        /// For example, base 12 at charge 1 costs about 10.8 at tier 0; with 5.4 eitr the charge
        /// halves to 0.5 and 6 raw is spent. If the spend fails, the shot fires at charge 0.
        /// </summary>
        private static void BeginArcaneRelease(Player player, float held)
        {
            float charge = ChargeAt(held);
            if (charge > 0.001f)
            {
                float extra = _chargeBaseCost * ChargeExtraCostAtFull * charge;
                float total = GetEffectiveAbilityCost(player, extra);
                if (total > 0.001f && player.GetEitr() + 0.001f < total)
                {
                    charge *= Mathf.Clamp01(player.GetEitr() / total);
                    extra = _chargeBaseCost * ChargeExtraCostAtFull * charge;
                }
                if (extra > 0.01f && !SpendAbilityEitr(player, extra)) charge = 0f;
            }

            _chargeLevel = charge;
            _chargePhase = ArcaneChargePhase.Releasing;
            _chargeReleaseStart = Time.time;
            _chargeFired = false;
            BeginArcaneReleaseVisual(player, charge);
            // Broadcasts "2;charge;tier", with charge written to three decimals.
            BroadcastArcaneCharge(player, "2;" + charge.ToString("0.###", CultureInfo.InvariantCulture) +
                                          ";" + _chargeTier.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Rebuilds tier stats and scales them by the stored charge. The cooldown starts at firing.
        /// The shot spawns from the hand bone when known. Homing values of zero and pierce 1 are
        /// broadcast for the remote copy.
        /// </summary>
        private static void FireChargedArcaneProjectile(Player player)
        {
            int tier = _chargeTier;
            float charge = Mathf.Clamp01(_chargeLevel);
            ProjectileStats stats = GetProjectileStats(tier, player);

            float maxBonus = ChargeMaxDamageByTier[Mathf.Clamp(tier, 0, ChargeMaxDamageByTier.Length - 1)];
            stats.Damage *= 1f + (maxBonus - 1f) * charge;
            stats.Diameter *= 1f + ChargeMaxSizeBonus * charge;
            stats.Speed *= 1f + ChargeMaxSpeedBonus * charge;
            if (stats.Radius > 0.01f) stats.Radius *= 1f + ChargeMaxSizeBonus * charge;
            else if (charge >= 0.6f) stats.Radius = ChargeMinSplashRadius * charge;
            stats.PierceTargets += Mathf.FloorToInt(ChargeMaxExtraPierce * charge + 0.001f);
            if (charge >= 0.95f) stats.Greater = true;

            Vector3 look = player.GetLookDir();
            if (look.sqrMagnitude < 0.001f) look = player.transform.forward;
            look.Normalize();
            Vector3 start = player.transform.position + Vector3.up * 1.45f + look * 0.7f;
            if (ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) &&
                visual != null && visual.Hand != null)
            {
                start = visual.Hand.position + look * 0.35f;
            }
            Vector3 velocity = look * stats.Speed;

            _projectileCooldownUntil = Time.time + ProjectileCooldown;

            CreateProjectile(player, start, velocity, stats, true);
            LNE_HighElfArcaneNetworkRelay relay = player.GetComponent<LNE_HighElfArcaneNetworkRelay>();
            relay?.BroadcastProjectile(start, velocity, stats.Diameter, ProjectileLifetime,
                stats.Greater, 0f, 0f, 0f, 1);

            // The orb is removed at the moment the shot leaves. The rest of the visual continues
            // until the release finishes.
            DestroyArcaneChargeOrb(player);

            int pct = Mathf.RoundToInt(charge * 100f);
            string text = stats.Greater
                ? (IsSpanish() ? "Gran Proyectil Arcano" : LNE_Localization.English("Greater Arcane Projectile"))
                : (IsSpanish() ? "Proyectil Arcano" : LNE_Localization.English("Arcane Projectile"));
            player.Message(MessageHud.MessageType.TopLeft,
                pct > 0 ? text + (IsSpanish() ? " cargado " : LNE_Localization.English(" charged ")) + pct + "%" : text);
        }

        /// <summary>
        /// Runs when the hold reaches the overload time. It stops the visual, ends the phase,
        /// doubles the cooldown, shows the break and burst effects and broadcasts "4;tier". Then it
        /// damages the caster and nearby others and starts breakdown.
        /// </summary>
        private static void OverloadArcaneCharge(Player player)
        {
            Vector3 burst = player.transform.position + Vector3.up * 1.2f;
            if (ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) &&
                visual != null && visual.Hand != null)
            {
                burst = visual.Hand.position;
            }
            StopArcaneChargeVisual(player);
            _chargePhase = ArcaneChargePhase.None;
            _projectileCooldownUntil = Time.time + ProjectileCooldown * OverloadCooldownMultiplier;

            SpawnArcaneBarrierBreakVisual(player);
            SpawnArcaneImpactVisual(burst, 2.2f, true);
            BroadcastArcaneCharge(player, "4;" + _chargeTier.ToString(CultureInfo.InvariantCulture));

            try
            {
                var hit = new HitData();
                // Self damage is 20% of max health as untyped damage. The base cost already paid
                // is not returned.
                hit.m_damage.m_damage = player.GetMaxHealth() * OverloadSelfDamageFraction;
                hit.m_point = burst;
                hit.m_dir = -player.transform.forward;
                player.Damage(hit);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE HighElf Charge] No se pudo aplicar el daño de sobrecarga: " + ex.Message);
            }

            DamageArcaneOverloadAllies(player, burst);
            TriggerArcaneBreakdown(player);

            player.Message(MessageHud.MessageType.Center,
                IsSpanish() ? "¡La carga arcana se te descontroló y estalló en tu mano!"
                            : LNE_Localization.English("The arcane charge ran wild and burst in your hand!"));
        }

        /// <summary>
        /// Damages every other living player within 3 m unless both have PvP on and they are not
        /// confirmed allies. Terrain, building pieces and static solids block line of sight. The
        /// hit ignores PvP.
        /// </summary>
        private static void DamageArcaneOverloadAllies(Player caster, Vector3 point)
        {
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return;
            int blockers = LayerMask.GetMask("terrain", "piece", "static_solid");
            foreach (Player other in players)
            {
                if (other == null || other == caster || other.IsDead()) continue;
                if (caster.IsPVPEnabled() && other.IsPVPEnabled() && !IsConfirmedOptionalAlly(caster, other)) continue;
                Vector3 center = other.GetCenterPoint();
                float distance = Vector3.Distance(point, center);
                // Damage falls off linearly. A player 1.5 m from the burst takes 0.05 × (1 − 0.5)
                // = 2.5% of max health, and one at 3 m or more takes nothing.
                float ratio = OverloadAllyDamageFraction * Mathf.Clamp01(1f - distance / OverloadAllyRadius);
                if (ratio <= 0f || Physics.Linecast(point, center, blockers)) continue;
                var hit = new HitData();
                hit.m_damage.m_damage = other.GetMaxHealth() * ratio;
                hit.m_point = center;
                hit.m_dir = (center - point).normalized;
                hit.m_ignorePVP = true;
                hit.SetAttacker(caster);
                other.Damage(hit);
            }
        }

        /// <summary>
        /// Does nothing when idle. Otherwise it resets the phase, stops the visual, broadcasts "3"
        /// and hides the bar.
        /// </summary>
        private static void CancelArcaneCharge(Player player, bool showMessage)
        {
            if (_chargePhase == ArcaneChargePhase.None) return;
            _chargePhase = ArcaneChargePhase.None;
            StopArcaneChargeVisual(player);
            BroadcastArcaneCharge(player, "3");
            if (showMessage && player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    IsSpanish() ? "Cancelas el Proyectil Arcano." : LNE_Localization.English("You cancel the Arcane Projectile."));
            }
            UpdateArcaneChargeBar(player);
        }

        private static void EnsureArcaneChargeRelay(Player player)
        {
            if (player.GetComponent<LNE_HighElfArcaneChargeRelay>() == null)
                player.gameObject.AddComponent<LNE_HighElfArcaneChargeRelay>();
        }

        private static void BroadcastArcaneCharge(Player player, string payload)
        {
            LNE_HighElfArcaneChargeRelay relay = player != null
                ? player.GetComponent<LNE_HighElfArcaneChargeRelay>()
                : null;
            relay?.Broadcast(payload);
        }

        /// <summary>
        /// Ignores the local player's own echo. Action 1 starts the visual. Action 2 starts it if
        /// needed, using the tier in field 2, then plays the release. Action 3 stops it. Action 4
        /// stops it and shows the break burst. Fields that fail to parse read as 0.
        /// </summary>
        internal static void ReceiveArcaneCharge(Player player, string payload)
        {
            if (player == null || player == Player.m_localPlayer || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split(';');
            int action = ParseInt(parts, 0);
            switch (action)
            {
                case 1: StartArcaneChargeVisual(player, ParseInt(parts, 1)); break;
                case 2:
                    if (!ChargeVisuals.ContainsKey(player)) StartArcaneChargeVisual(player, ParseInt(parts, 2));
                    BeginArcaneReleaseVisual(player, ParseFloat(parts, 1));
                    break;
                case 3: StopArcaneChargeVisual(player); break;
                case 4: StopArcaneChargeVisual(player); SpawnArcaneBarrierBreakVisual(player); break;
            }
        }

        private static int ParseInt(string[] parts, int index)
        {
            int value;
            return index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static float ParseFloat(string[] parts, int index)
        {
            float value;
            return index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        /// <summary>
        /// Any earlier visual for this player is disposed first, so each player has at most one.
        /// The orb is created before the animation graph is tried.
        /// </summary>
        private static void StartArcaneChargeVisual(Player player, int tier)
        {
            StopArcaneChargeVisual(player);
            ArcaneChargeVisual visual = new ArcaneChargeVisual
            {
                Start = Time.time,
                Tier = Mathf.Clamp(tier, 0, 8),
                Hand = FindArcaneHand(player),
                Palm = FindArcanePalm(player),
            };
            ChargeVisuals[player] = visual;
            CreateArcaneChargeOrb(visual);
            TryStartArcaneChargeGraph(player, visual);
        }

        /// <summary>
        /// With a usable release playable, restarts it from time 0 at speed 1. Without a graph or
        /// release clip, the release lasts ChargeTapThreshold. Does nothing for a player without a
        /// visual.
        /// </summary>
        private static void BeginArcaneReleaseVisual(Player player, float charge)
        {
            if (!ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) || visual == null) return;
            visual.Releasing = true;
            visual.ReleaseStart = Time.time;
            visual.Charge = Mathf.Clamp01(charge);
            if (visual.HasGraph && visual.HasRelease && visual.ReleasePlayable.IsValid())
            {
                visual.ReleasePlayable.SetTime(0d);
                visual.ReleasePlayable.SetSpeed(1d);
            }
            else if (!visual.HasGraph || !visual.HasRelease)
            {
                visual.ReleaseLength = ChargeTapThreshold;
            }
        }

        private static bool HasReleaseClipFor(Player player)
        {
            return ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) &&
                   visual != null && visual.HasGraph && visual.HasRelease;
        }

        private static float ReleaseLengthFor(Player player)
        {
            return ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) && visual != null
                ? visual.ReleaseLength
                : ChargeTapThreshold;
        }

        /// <summary>
        /// Runs for local and remote players. It mixes animation layers, ends the visual after the
        /// release length, destroys the orb at ReleaseFireTime, and places and paints the orb and
        /// runes from the held time.
        /// </summary>
        private static void UpdateArcaneChargeVisual(Player player, ArcaneChargeVisual visual)
        {
            if (player == null || player.IsDead()) { StopArcaneChargeVisual(player); return; }
            float now = Time.time;

            // ---- Animación por capas (grafo paralelo al del Animator) ----
            if (visual.HasGraph)
            {
                if (!visual.Graph.IsValid())
                {
                    visual.HasGraph = false;
                }
                else
                {
                    SyncArcaneChargeController(visual);
                    float baseWeight = 1f;
                    float releaseWeight = 0f;
                    // With a release clip, the release layer fades in over 0.1 s while the load
                    // layer fades out, and both fade over the last 0.2 s. For example, 0.05 s into
                    // a 0.8 s release gives both layers a weight of 0.5.
                    if (visual.Releasing && visual.HasRelease)
                    {
                        float since = now - visual.ReleaseStart;
                        float fade = Mathf.Clamp01(since / 0.10f);
                        float out0 = Mathf.Clamp01((visual.ReleaseLength - since) / 0.2f);
                        baseWeight = 1f - fade;
                        releaseWeight = fade * out0;
                        visual.Mixer.SetInputWeight(1, baseWeight * out0);
                        visual.Mixer.SetInputWeight(2, releaseWeight);
                    }
                    else if (visual.Releasing)
                    {
                        float since = now - visual.ReleaseStart;
                        visual.Mixer.SetInputWeight(1, Mathf.Clamp01(1f - since / visual.ReleaseLength));
                    }
                    else
                    {
                        // While charging, the load layer's weight rises from 0 to 1 over
                        // ChargeMaxSpeedBonus seconds after the visual starts.
                        float ramp = Mathf.Clamp01((now - visual.Start) / ChargeMaxSpeedBonus);
                        visual.Mixer.SetInputWeight(1, ramp);
                    }
                }
            }

            if (visual.Releasing && now - visual.ReleaseStart >= visual.ReleaseLength)
            {
                StopArcaneChargeVisual(player);
                return;
            }

            // ---- Orbe + runas con el progreso de la carga ----
            if (visual.Orb == null) return;
            if (visual.Releasing && now - visual.ReleaseStart >= ReleaseFireTime)
            {
                DestroyArcaneChargeOrb(player);
                return;
            }
            float held = (visual.Releasing ? visual.ReleaseStart : now) - visual.Start;
            float charge = ChargeAt(held);
            float overloadTime = ChargeOverloadTime(visual.Tier);
            // Instability starts at max(3, overload − 3) seconds and reaches 1 at overload. At
            // tier 0 that means from 3 s to 6 s; at tier 8, from 7 s to 10 s.
            float unstableStart = Mathf.Max(ChargeFullTime, overloadTime - ChargeFullTime);
            float instability = Mathf.Clamp01((held - unstableStart) / Mathf.Max(0.1f, overloadTime - unstableStart));

            Color orbColor = Color.Lerp(ChargeColorLow, ChargeColorFull, charge);
            float grow = 1f + 0.08f * Mathf.Sin(now * (8f + 30f * instability));
            if (instability > 0f)
            {
                float pulse = Mathf.PingPong(now * (6f + 18f * instability), 1f);
                orbColor = Color.Lerp(orbColor, ChargeColorUnstable, instability * pulse);
                grow += UnityEngine.Random.Range(-0.12f, 0.12f) * instability;
            }
            float orbScale = Mathf.Lerp(0.10f, 0.34f, charge) * grow;

            Vector3 forward = player.transform.forward;
            Vector3 orbCenter;
            if (visual.Hand != null)
            {
                // With both bones, the orb sits 60% of the way from the hand toward the palm bone,
                // pushed forward by a share of its own scale. Without a hand bone it floats 1.35 m
                // up and 0.45 m in front of the body.
                Vector3 palmPoint = visual.Palm != null
                    ? Vector3.Lerp(visual.Hand.position, visual.Palm.position, 0.6f)
                    : visual.Hand.position + forward * 0.06f;
                orbCenter = palmPoint + forward * (orbScale * 0.22f);
            }
            else
            {
                orbCenter = player.transform.position + Vector3.up * 1.35f + forward * 0.45f;
            }

            visual.Orb.transform.position = orbCenter;
            visual.Orb.transform.localScale = Vector3.one * orbScale;
            LNE_ArcaneChargeOrbFx orbFx = visual.Orb.GetComponent<LNE_ArcaneChargeOrbFx>();
            if (orbFx != null) orbFx.Paint(orbColor, charge, instability);

            if (visual.OrbLight != null)
            {
                visual.OrbLight.color = orbColor;
                visual.OrbLight.intensity = Mathf.Lerp(0.8f, 2.6f, charge) * (1f + instability * 0.6f);
                visual.OrbLight.range = Mathf.Lerp(1.5f, 4f, charge);
            }

            Camera cam = Camera.main;
            if (visual.Motes != null)
            {
                for (int i = 0; i < visual.Motes.Length; i++)
                {
                    Transform mote = visual.Motes[i];
                    if (mote == null) continue;
                    // The four runes are spaced a quarter turn apart. They orbit faster as charge
                    // rises and always face the camera.
                    float phase = now * (2.2f + 1.5f * charge) + i * (Mathf.PI * 2f / visual.Motes.Length);
                    float orbit = orbScale * (0.90f + 0.25f * Mathf.Sin(now * 3f + i));
                    Vector3 localOrbit = new Vector3(
                        Mathf.Cos(phase) * orbit,
                        Mathf.Sin(phase * 1.3f) * orbit * 0.6f,
                        Mathf.Sin(phase) * orbit);
                    mote.position = orbCenter + localOrbit;
                    mote.localScale = Vector3.one * Mathf.Lerp(0.05f, 0.11f, charge);
                    if (cam != null) mote.rotation = Quaternion.LookRotation(mote.position - cam.transform.position);
                    SpriteRenderer motSprite = mote.GetComponent<SpriteRenderer>();
                    if (motSprite != null) motSprite.color = new Color(orbColor.r, orbColor.g, orbColor.b, 0.85f);
                }
            }

            // Las capas con sprite miran a cámara.
            if (cam != null)
            {
                foreach (Transform layer in visual.Orb.transform)
                {
                    if (layer != null && layer.GetComponent<SpriteRenderer>() != null)
                        layer.rotation = Quaternion.LookRotation(layer.position - cam.transform.position);
                }
            }
        }

        /// <summary>
        /// Creates the orb through the VFX helper, adds a point light without shadows and four rune
        /// meshes registered with the orb's material effect. A failure is logged and leaves Orb
        /// null, so the update skips orb drawing.
        /// </summary>
        private static void CreateArcaneChargeOrb(ArcaneChargeVisual visual)
        {
            try
            {
                var orb = LNE_HighElfArcaneVfx.CreateChargeOrb(out LNE_ArcaneChargeOrbFx materialFx);
                orb.transform.localScale = Vector3.one * 0.1f;
                Renderer orbRenderer = null;

                var light = orb.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 1.5f;
                light.intensity = 0.8f;
                light.color = ChargeColorLow;
                light.shadows = LightShadows.None;

                // Cuatro runas orbitan el orbe, mirando a la cámara.
                var motes = new Transform[4];
                for (int i = 0; i < motes.Length; i++)
                {
                    MeshRenderer mote = LNE_HighElfArcaneVfx.NewRune(null, i * 3 + 2, 0.08f);
                    mote.gameObject.name = "LNE_HighElfArcaneChargeMote_" + i;
                    materialFx.AddExtra(mote);
                    motes[i] = mote.transform;
                }

                visual.Orb = orb;
                visual.OrbRenderer = orbRenderer;
                visual.OrbLight = light;
                visual.Motes = motes;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE HighElf Charge] No se pudo crear el orbe: " + ex.Message);
            }
        }

        /// <summary>
        /// Runes are destroyed separately because they are not created as children of the orb.
        /// </summary>
        private static void DestroyArcaneChargeOrb(Player player)
        {
            if (player == null || !ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) ||
                visual == null)
            {
                return;
            }
            DestroyArcaneChargeOrb(visual);
        }

        private static void DestroyArcaneChargeOrb(ArcaneChargeVisual visual)
        {
            if (visual.Orb != null) UnityEngine.Object.Destroy(visual.Orb);
            visual.Orb = null;
            if (visual.Motes != null)
            {
                foreach (Transform mote in visual.Motes)
                    if (mote != null) UnityEngine.Object.Destroy(mote.gameObject);
            }
            visual.Motes = null;
        }

        /// <summary>
        /// Removes the dictionary entry before disposing, so a second stop call finds nothing and
        /// does nothing.
        /// </summary>
        private static void StopArcaneChargeVisual(Player player)
        {
            if (player == null || !ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual)) return;
            ChargeVisuals.Remove(player);
            if (visual != null) DisposeArcaneChargeVisual(visual);
        }

        /// <summary>
        /// Destroys the orb, the graph and the runes, and restores the saved culling mode and
        /// speed, but only if a graph was made. Without a graph the animator was never changed.
        /// </summary>
        private static void DisposeArcaneChargeVisual(ArcaneChargeVisual visual)
        {
            DestroyArcaneChargeOrb(visual);
            if (visual.HasGraph)
            {
                try { if (visual.Graph.IsValid()) visual.Graph.Destroy(); } catch { }
                visual.HasGraph = false;
                try
                {
                    if (visual.Animator != null)
                    {
                        visual.Animator.cullingMode = visual.OriginalCulling;
                        visual.Animator.speed = visual.OriginalSpeed;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Unity reports destroyed Player objects as equal to null, so this finds visuals whose
        /// player was destroyed without a stop call and disposes them.
        /// </summary>
        private static void CleanupArcaneChargeVisuals()
        {
            List<Player> dead = null;
            foreach (var pair in ChargeVisuals)
            {
                if (pair.Key == null) (dead ?? (dead = new List<Player>())).Add(pair.Key);
            }
            if (dead == null) return;
            foreach (Player player in dead)
            {
                if (ChargeVisuals.TryGetValue(player, out ArcaneChargeVisual visual) && visual != null)
                    DisposeArcaneChargeVisual(visual);
                ChargeVisuals.Remove(player);
            }
        }

        /// <summary>
        /// Prefers the humanoid left middle-finger base bone. Otherwise it searches the visual
        /// hierarchy for a child named "LeftHandMiddle1". Returns null on failure.
        /// </summary>
        private static Transform FindArcanePalm(Player player)
        {
            try
            {
                Animator animator = FindArcaneAnimator(player);
                if (animator != null && animator.isHuman)
                {
                    Transform bonePalm = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
                    if (bonePalm != null) return bonePalm;
                }
                GameObject visual = player.m_visEquipment != null ? player.m_visEquipment.m_visual : null;
                Transform root = visual != null ? visual.transform : player.transform;
                return Utils.FindChild(root, "LeftHandMiddle1", Utils.IterativeSearchType.DepthFirst);
            }
            catch { return null; }
        }

        /// <summary>
        /// Searches depth-first for "LeftHand" under the equipment visual, or under the player root
        /// if there is no visual.
        /// </summary>
        private static Transform FindArcaneHand(Player player)
        {
            try
            {
                GameObject visual = player.m_visEquipment != null ? player.m_visEquipment.m_visual : null;
                Transform root = visual != null ? visual.transform : player.transform;
                Transform hand = Utils.FindChild(root, "LeftHand", Utils.IterativeSearchType.DepthFirst);
                return hand;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a PlayableGraph that runs the player's controller plus an upper-body-masked load
        /// clip and an optional release clip. It stops any one-shot animation first and gives up
        /// quietly if the clips or animator are unavailable.
        /// </summary>
        private static void TryStartArcaneChargeGraph(Player player, ArcaneChargeVisual visual)
        {
            if (!LoadArcaneChargeClips()) return;
            Animator animator = FindArcaneAnimator(player);
            if (animator == null || animator.runtimeAnimatorController == null) return;
            LNE_RaceOneShotAnimation.Stop(player);

            try
            {
                visual.Animator = animator;
                visual.OriginalCulling = animator.cullingMode;
                visual.OriginalSpeed = animator.speed;
                visual.Parameters = animator.parameters;

                // Current state of each layer, captured before the graph takes over, so the pose
                // can be continued instead of snapping to default states.
                int count = animator.layerCount;
                AnimatorStateInfo[] states = new AnimatorStateInfo[Mathf.Max(0, count)];
                for (int i = 0; i < states.Length; i++)
                {
                    try { states[i] = animator.GetCurrentAnimatorStateInfo(i); }
                    catch { }
                }

                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                PlayableGraph graph = PlayableGraph.Create("LNE_HighElfArcaneCharge_" +
                                                           player.GetInstanceID());
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                var baseController = AnimatorControllerPlayable.Create(graph, animator.runtimeAnimatorController);
                var loadPlayable = AnimationClipPlayable.Create(graph, _chargeClip);
                loadPlayable.SetApplyFootIK(false);
                loadPlayable.SetTime(0d);

                bool hasRelease = _releaseClip != null;
                AnimationClipPlayable releasePlayable = default;
                if (hasRelease)
                {
                    releasePlayable = AnimationClipPlayable.Create(graph, _releaseClip);
                    releasePlayable.SetApplyFootIK(false);
                    releasePlayable.SetTime(0d);
                    // The release playable waits at speed 0 until the release starts.
                    releasePlayable.SetSpeed(0d); // congelada hasta que se suelta la carga
                }

                var mixer = AnimationLayerMixerPlayable.Create(graph, hasRelease ? 3 : 2);
                graph.Connect(baseController, 0, mixer, 0);
                graph.Connect(loadPlayable, 0, mixer, 1);
                mixer.SetInputWeight(0, 1f);
                mixer.SetInputWeight(1, 0f);
                mixer.SetLayerAdditive(1, false);
                mixer.SetLayerMaskFromAvatarMask(1, GetArcaneChargeMask());
                if (hasRelease)
                {
                    graph.Connect(releasePlayable, 0, mixer, 2);
                    mixer.SetInputWeight(2, 0f);
                    mixer.SetLayerAdditive(2, false);
                    mixer.SetLayerMaskFromAvatarMask(2, GetArcaneChargeMask());
                }

                var output = AnimationPlayableOutput.Create(graph, "LNE_HighElfArcaneChargeOutput", animator);
                output.SetSourcePlayable(mixer);
                graph.Play();

                // Transfiere la pose actual al controlador del grafo.
                int layerCount = 0;
                try { layerCount = baseController.GetLayerCount(); }
                catch { }
                int transferred = Mathf.Min(states.Length, layerCount);
                for (int i = 0; i < transferred; i++)
                {
                    if (states[i].fullPathHash == 0) continue;
                    float normalized = states[i].normalizedTime;
                    if (normalized > 1f) normalized -= Mathf.Floor(normalized);
                    try { baseController.Play(states[i].fullPathHash, i, normalized); }
                    catch { }
                }

                visual.Graph = graph;
                visual.HasGraph = true;
                visual.BaseController = baseController;
                visual.Mixer = mixer;
                visual.LoadPlayable = loadPlayable;
                visual.ReleasePlayable = releasePlayable;
                visual.HasRelease = hasRelease;
                visual.ReleaseLength = hasRelease ? Mathf.Max(0.3f, _releaseClip.length) : ChargeTapThreshold;
                SyncArcaneChargeController(visual);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE HighElf Charge] No se pudo reproducir la animación de carga: " + ex.Message);
                DisposeArcaneChargeVisual(visual);
                visual.HasGraph = false;
            }
        }

        /// <summary>
        /// Copies the whitelisted float, bool and int parameters to the graph controller. It also
        /// starts the release playable if the release began while the playable was still paused.
        /// </summary>
        private static void SyncArcaneChargeController(ArcaneChargeVisual visual)
        {
            if (visual.Animator == null || visual.Parameters == null ||
                !visual.BaseController.IsValid()) return;

            foreach (AnimatorControllerParameter parameter in visual.Parameters)
            {
                if (parameter == null || !ChargeLocomotionHashes.Contains(parameter.nameHash))
                    continue;
                try
                {
                    switch (parameter.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            visual.BaseController.SetFloat(parameter.nameHash, visual.Animator.GetFloat(parameter.nameHash));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            visual.BaseController.SetBool(parameter.nameHash, visual.Animator.GetBool(parameter.nameHash));
                            break;
                        case AnimatorControllerParameterType.Int:
                            visual.BaseController.SetInteger(parameter.nameHash, visual.Animator.GetInteger(parameter.nameHash));
                            break;
                    }
                }
                catch { }
            }

            if (visual.Releasing && visual.HasRelease && visual.ReleasePlayable.IsValid() &&
                visual.ReleasePlayable.GetSpeed() < 0.5)
            {
                visual.ReleasePlayable.SetSpeed(1d);
            }
        }

        /// <summary>
        /// Prefers the Animator on a direct child named "Visual". Otherwise it takes any child
        /// Animator whose object is named "Visual", including inactive ones.
        /// </summary>
        private static Animator FindArcaneAnimator(Player player)
        {
            try
            {
                Transform visual = player.transform.Find("Visual");
                if (visual != null)
                {
                    Animator animator = visual.GetComponent<Animator>();
                    if (animator != null) return animator;
                }
                foreach (Animator candidate in player.GetComponentsInChildren<Animator>(true))
                    if (candidate != null && string.Equals(candidate.name, "Visual", StringComparison.OrdinalIgnoreCase))
                        return candidate;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Built once: every humanoid part is turned off, then the body, both arms, fingers and
        /// hand IK are turned on. Legs and root stay with the base controller.
        /// </summary>
        private static AvatarMask GetArcaneChargeMask()
        {
            if (_chargeUpperBodyMask != null) return _chargeUpperBodyMask;
            var mask = new AvatarMask { name = "LNE_HighElfArcaneChargeMask" };
            for (int part = 0; part < (int)AvatarMaskBodyPart.LastBodyPart; part++)
            {
                try { mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)part, false); }
                catch { }
            }
            foreach (AvatarMaskBodyPart part in new[] {
                         AvatarMaskBodyPart.Body,
                         AvatarMaskBodyPart.LeftArm, AvatarMaskBodyPart.RightArm,
                         AvatarMaskBodyPart.LeftFingers, AvatarMaskBodyPart.RightFingers,
                         AvatarMaskBodyPart.LeftHandIK, AvatarMaskBodyPart.RightHandIK })
            {
                try { mask.SetHumanoidBodyPartActive(part, true); }
                catch { }
            }
            _chargeUpperBodyMask = mask;
            return mask;
        }

        /// <summary>
        /// Returns true once a charge clip is cached. Otherwise it searches at most every 10 s. The
        /// release clip is optional, and without it releases use the short fallback timing.
        /// </summary>
        private static bool LoadArcaneChargeClips()
        {
            if (_chargeClip != null) return true;
            if (Time.time < _nextChargeClipSearch) return false;
            _nextChargeClipSearch = Time.time + 10f;
            AssetBundle bundle = null;
            try { bundle = ItemManager.PrefabManager.RegisterAssetBundle(ChargeBundleName, ChargeBundleFolder); }
            catch { }
            _chargeClip = FindArcaneClip(bundle, ChargeClipNames);
            _releaseClip = FindArcaneClip(bundle, ReleaseClipNames);
            if (_chargeClip == null)
            {
                if (!_loggedMissingChargeClips)
                {
                    _loggedMissingChargeClips = true;
                    Debug.LogWarning("[LNE HighElf Charge] No están las animaciones '" + ChargeClipName + "' / '" + ReleaseClipName + "' en el AssetBundle: la carga funciona sin animación.");
                }
                return false;
            }
            Debug.Log("[LNE HighElf Charge] Animaciones: carga '" + _chargeClip.name + "'" +
                      (_releaseClip != null ? ", ataque '" + _releaseClip.name + "'" : ", sin animación de ataque"));
            return true;
        }

        /// <summary>
        /// Loads the first name found in the bundle, then falls back to a case-insensitive search
        /// of every loaded clip. Returns null if nothing matches.
        /// </summary>
        private static AnimationClip FindArcaneClip(AssetBundle bundle, string[] names)
        {
            foreach (string name in names)
            {
                try
                {
                    AnimationClip clip = bundle != null ? bundle.LoadAsset<AnimationClip>(name) : null;
                    if (clip != null) return clip;
                }
                catch { }
            }
            try
            {
                foreach (AnimationClip clip in Resources.FindObjectsOfTypeAll<AnimationClip>())
                {
                    if (clip == null) continue;
                    foreach (string name in names)
                        if (string.Equals(clip.name, name, StringComparison.OrdinalIgnoreCase)) return clip;
                }
            }
            catch { }
            return null;
        }

        // ---- Barra de carga ----
        private static void UpdateArcaneChargeBar(Player player)
        {
            bool show = _chargePhase == ArcaneChargePhase.Charging && player != null;
            if (!show)
            {
                if (_chargeBarRoot != null && _chargeBarRoot.activeSelf) _chargeBarRoot.SetActive(false);
                return;
            }
            EnsureArcaneChargeBar();
            if (_chargeBarRoot == null) return;
            if (!_chargeBarRoot.activeSelf) _chargeBarRoot.SetActive(true);

            float held = Time.time - _chargeStart;
            float charge = ChargeAt(held);
            float overloadTime = ChargeOverloadTime(_chargeTier);
            float remaining = Mathf.Max(0f, overloadTime - held);
            // The bar counts as unstable once fully charged with three seconds or less left. For
            // example, at tier 8, held 7.2 s leaves 2.8 s and turns the bar unstable.
            bool unstable = held >= ChargeFullTime && remaining <= ChargeFullTime;

            _chargeBarFill.sizeDelta = new Vector2(ChargeBarInnerWidth * charge, _chargeBarFill.sizeDelta.y);
            Color fillColor = Color.Lerp(new Color(0.27f, 0.72f, 0.95f, 0.95f), new Color(0.72f, 0.42f, 1f, 0.98f), charge);
            if (unstable)
                fillColor = Color.Lerp(fillColor, new Color(1f, 0.35f, 0.55f, 1f), Mathf.PingPong(Time.time * 6f, 1f));
            _chargeBarFillImage.color = fillColor;

            string label;
            if (charge < 0.999f)
                label = (IsSpanish() ? "CARGA " : "CHARGE ") + Mathf.RoundToInt(charge * 100f) + "%";
            else if (!unstable)
                label = (IsSpanish() ? "AL MÁXIMO · aguanta " : "MAX · holds ") + Mathf.CeilToInt(remaining) + " s";
            else
                label = (IsSpanish() ? "¡INESTABLE! " : "UNSTABLE! ") + Mathf.CeilToInt(remaining) + " s";
            _chargeBarText.text = label;
        }

        /// <summary>
        /// Sits just above the arcane HUD panel when it exists. Otherwise it is placed directly on
        /// the game HUD, 240 px from the bottom. Built once and hidden.
        /// </summary>
        private static void EnsureArcaneChargeBar()
        {
            if (_chargeBarRoot != null) return;
            // La barra vive encima del panel arcano si existe.
            Transform parent = _arcaneHudRoot != null
                ? _arcaneHudRoot.transform
                : (Hud.instance != null ? Hud.instance.transform : null);
            if (parent == null) return;

            _chargeBarRoot = new GameObject("LNE_HighElfArcaneChargeBar");
            _chargeBarRoot.transform.SetParent(parent, false);
            var rect = _chargeBarRoot.AddComponent<RectTransform>();
            if (_arcaneHudRoot != null)
            {
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(-52f, 6f);
            }
            else
            {
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = new Vector2(0f, 240f);
            }
            rect.sizeDelta = new Vector2(222f, 16f);

            var background = _chargeBarRoot.AddComponent<Image>();
            background.raycastTarget = false;
            background.color = new Color(0.004f, 0.012f, 0.03f, 0.92f);
            var outlineLine = _chargeBarRoot.AddComponent<Outline>();
            outlineLine.effectColor = new Color(0.14f, 0.44f, 0.7f, 0.9f);
            outlineLine.effectDistance = new Vector2(1, -1);

            var fillObject = new GameObject("Fill");
            fillObject.transform.SetParent(_chargeBarRoot.transform, false);
            _chargeBarFill = fillObject.AddComponent<RectTransform>();
            _chargeBarFill.anchorMin = new Vector2(0f, 0.5f);
            _chargeBarFill.anchorMax = new Vector2(0f, 0.5f);
            _chargeBarFill.pivot = new Vector2(0f, 0.5f);
            _chargeBarFill.anchoredPosition = new Vector2(4f, 0f);
            _chargeBarFill.sizeDelta = new Vector2(0f, 10f);
            _chargeBarFillImage = fillObject.AddComponent<Image>();
            _chargeBarFillImage.raycastTarget = false;
            Sprite fillSprite = LNE_EmbeddedIconLoader.LoadSprite(BarFillFileName);
            if (fillSprite != null) _chargeBarFillImage.sprite = fillSprite;
            _chargeBarFillImage.color = new Color(0.27f, 0.72f, 0.95f, 0.95f);

            var textObject = new GameObject("Text");
            textObject.transform.SetParent(_chargeBarRoot.transform, false);
            var textRect = textObject.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            _chargeBarText = textObject.AddComponent<Text>();
            _chargeBarText.raycastTarget = false;
            _chargeBarText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _chargeBarText.fontSize = 10;
            _chargeBarText.fontStyle = FontStyle.Bold;
            _chargeBarText.alignment = TextAnchor.MiddleCenter;
            _chargeBarText.color = new Color(0.92f, 0.97f, 1f, 1f);
            var textOutline = textObject.AddComponent<Outline>();
            textOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            textOutline.effectDistance = new Vector2(1f, -1f);

            _chargeBarRoot.SetActive(false);
        }
    }
}
