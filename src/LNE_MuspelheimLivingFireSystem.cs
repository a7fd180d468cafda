/*
 * Runs a fire-themed player race's abilities inside the Valheim game loop, all of it driven by
 * static methods and static state that the Harmony patches below share. The Player.Update postfix
 * is the hub for the local player: it refreshes the HUD, detonates a pending auto-immolation once
 * its delay has passed, holds a short kneeling lockout afterwards, publishes boss tier and coal
 * state to the player's ZDO once a second, and reads the immolation and coal keys. Boss kills near
 * the local player write per-character credits into m_customData. GetBossTier turns those credits
 * into a tier that scales the immolation's health cost, cooldown, damage and radius, the coal fire
 * bonus and the furnace speed bonus. Other patches add health-paid fuel to fireplaces and
 * smelters, speed up nearby smelters, raise fire damage by coal stacks, and block movement,
 * attacks and jumps during the lockout, while explosion visuals reach other clients through a
 * network relay and ZDO fields.
 */
using System;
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
    /// Fuego Vivo de Muspelheim.
    /// Gestiona progreso de jefes Valheim + escalado con Venture, habilidades propias,
    /// competencia de hornos cercanos, autoinmolación, carbón explosivo y HUD local.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_MuspelheimLivingFireSystem
    {
        internal const string Version = "1.0.12-MUSPELHEIM-KNEEL-EXHAUSTION";

        private const string RacePrefab = "LNE_Muspelheim";
        private const string RaceEffect = "SE_RaceMuspelheim";

        private const string MuspelheimAssetBundleName = "obleto";
        private const string MuspelheimAssetFolder = "assets";
        private const string GuardianPowerTriggerName = "gpower";
        private const string GuardianPowerClipName = "GuardianPower";
        private const string MuspelheimGuardianFxPrefabName = "fx_GP_Muspelheim";
        private const string MuspelheimExplosionPrefabName = "muspelheim_explosion";
        private const string MuspelheimExplosionFxPrefabName = "fx_muspelheim_explosion";
        private const string CoalPrefab = "Coal";
        private const string AutoImmolationIconFileName = "LNE_MuspelheimAutoImmolationIcon.png";
        private const string InternalCombustionIconFileName = "LNE_MuspelheimInternalCombustionIcon.png";

        /// <summary>
        /// Fallback keys, used only when the matching LNE_RaceServerConfig shortcut entry is null;
        /// ShortcutPressed and GetShortcutLabel choose between the two.
        /// </summary>
        private const KeyCode AutoImmolationKey = KeyCode.V;
        private const KeyCode ConsumeCoalKey = KeyCode.H;
        /// <summary>
        /// Emote name passed to StartEmote for the lockout after a detonation;
        /// PostImmolationExhaustionDuration is the default lockout length in seconds when the
        /// config entry is null.
        /// </summary>
        private const string PostImmolationEmote = "kneel";
        private const float PostImmolationExhaustionDuration = 2f;

        /// <summary>
        /// Has two roles: the largest distance in metres between the local player and a dying boss
        /// that still earns credit, and the factor 100 used to convert between stored percentages
        /// and fractions in GetSelfCostFractionForTier and in the HUD.
        /// </summary>
        private const float BossCreditRange = 100f;

        // Autoinmolación: cooldown base 60 s, fuego 50 y contundente 15.
        // Por cada boss superado: -2.15 s de cooldown.
        // Radio base 4 m; cada boss añade 0,2857 m.
        private const float AutoImmolationCooldownBase = 60f;
        private const float AutoImmolationCooldownReductionPerBoss = 2.15f;
        private const float AutoImmolationFireDamageBase = 50f;
        private const float AutoImmolationBluntDamageBase = 15f;
        private const float AutoImmolationRadiusBase = 4f;
        private const float AutoImmolationRadiusPerBoss = 0.2857f;
        /// <summary>
        /// Push and stagger grow linearly with the reward tier in BuildExplosionStats;
        /// AutoImmolationStaggerPerBoss is also reused as the crossfade time and as the padding
        /// added to the Guardian Power clip length.
        /// </summary>
        private const float AutoImmolationPushBase = 60f;
        private const float AutoImmolationPushPerBoss = 5f;
        private const float AutoImmolationStaggerBase = 1.25f;
        private const float AutoImmolationStaggerPerBoss = 0.05f;

        // Fracción de la salud máxima sacrificada según el tramo de jefes superado.
        private const float SelfCostBase = 0.8f;
        /// <summary>
        /// Defaults indexed by boss tier in GetSelfCostFractionForTier; a config string that is
        /// present and parses takes precedence over them.
        /// </summary>
        private const float SelfCostEikthyr = 0.7f;
        private const float SelfCostElder = 0.6f;
        private const float SelfCostBonemass = 0.5f;
        private const float SelfCostModer = 0.4f;
        private const float SelfCostYagluth = 0.3f;
        private const float SelfCostQueen = 0.2f;
        private const float SelfCostFader = 0f;

        // Chispa Vital.
        // Alimenta una llama con salud en lugar de combustible del inventario.
        // Cada uso cuesta un porcentaje de la salud máxima, limitado entre un mínimo y un máximo.
        private const bool VitalSparkEnabled = true;
        private const float VitalSparkHealthPercent = 0.02f;
        private const float VitalSparkMinHealthCost = 1f;
        private const float VitalSparkMaxHealthCost = 5f;

        // Horno Viviente templado para partida online multijugador, sin sedes fijas:
        // 12 m de radio, +10% base, +15% con Anciano, +20% con Yagluth, hasta +25%.
        // Si varios Muspelheim están cerca, solo se aplica el mejor bonus.
        private const bool LivingFurnaceEnabled = true;
        private const float LivingFurnaceRadius = 12f;
        private const float LivingFurnaceBaseBonus = 0.10f;
        private const float LivingFurnaceElderBonus = 0.15f;
        private const float LivingFurnaceYagluthBonus = 0.20f;
        private const float LivingFurnaceFaderBonus = 0.25f;
        /// <summary>
        /// Seconds between rescans of nearby players for one smelter; GetNearbyFurnaceBonus never
        /// rescans more often than every 0.25 s, even if configured lower.
        /// </summary>
        private const float LivingFurnaceScanInterval = 2f;

        // Combustión Interna.
        private const bool CoalBuffEnabled = true;
        /// <summary>
        /// At most this many coal stacks count, each adding CoalFireBonusPerStack to fire damage
        /// and moving towards CoalFaderFireBonusPerStack at the top tiers; every coal eaten
        /// restarts the 90 s timer for all stacks together.
        /// </summary>
        private const int CoalMaxStacks = 5;
        private const float CoalBuffDuration = 90f;
        private const float CoalFireBonusPerStack = 0.03f;
        private const float CoalFaderFireBonusPerStack = 0.04f;

        /// <summary>
        /// Keys for the coal buff in the player's m_customData; their stable hashes also name the
        /// matching ZDO fields, so the local copy and the networked copy are found under matching
        /// names.
        /// </summary>
        private const string CoalStacksCustomKey = "LNE_MuspelheimCoalStacks";
        private const string CoalExpiresCustomKey = "LNE_MuspelheimCoalExpires";

        /// <summary>
        /// RPC name handed to the network relay through GetExplosionRpcName.
        /// </summary>
        private const string ExplosionRpc = "LNE_RPC_MuspelheimAutoImmolation";

        /// <summary>
        /// Links one boss tier to the ways it can be earned: LneKey is this system's own credit in
        /// m_customData, VentureKey is looked up in the VV_PrivateKeys list and optionally as a
        /// world global key, and BossPrefabs lists the prefab names whose death grants LneKey.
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

        /// <summary>
        /// Tiers 1 to 8 each set one bit through LNE_RaceProgression.MaskBit when earned, so table
        /// order does not change the tier; FindBossProgress returns the first entry whose
        /// BossPrefabs match.
        /// </summary>
        private static readonly BossProgressDef[] BossProgress = new[]
        {
            new BossProgressDef(1, "LNE_Muspelheim_Eikthyr", "defeated_eikthyr", "Eikthyr"),
            new BossProgressDef(2, "LNE_Muspelheim_Elder", "defeated_gdking", "gd_king", "TheElder", "Elder"),
            new BossProgressDef(3, "LNE_Muspelheim_Bonemass", "defeated_bonemass", "Bonemass"),
            new BossProgressDef(4, "LNE_Muspelheim_Moder", "defeated_dragon", "Dragon", "Moder"),
            new BossProgressDef(5, "LNE_Muspelheim_Yagluth", "defeated_goblinking", "GoblinKing", "Yagluth"),
            new BossProgressDef(6, "LNE_Muspelheim_Queen", "defeated_queen", "SeekerQueen", "Queen"),
            new BossProgressDef(7, "LNE_Muspelheim_Fader", "defeated_fader", "Fader"),
            // El último tramo usa un crédito privado por personaje en lugar de una key global.
            new BossProgressDef(8, "LNE_Muspelheim_DeepNorth", "defeated_frozenking_p3", "FrozenKing_p3")
        };

        /// <summary>
        /// The configured base, or 50 when the entry is null, is scaled by
        /// LNE_RaceProgression.AbilityDamage using the tier, the player and the ElementalMagic
        /// skill; the blunt variant below follows the same path with base 15.
        /// </summary>
        internal static float GetImmolationFireDamage(Player player, int tier)
        {
            return LNE_RaceProgression.AbilityDamage(ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationFireDamageBase, AutoImmolationFireDamageBase), tier, player, Skills.SkillType.ElementalMagic);
        }

        internal static float GetImmolationBluntDamage(Player player, int tier)
        {
            return LNE_RaceProgression.AbilityDamage(ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationBluntDamageBase, AutoImmolationBluntDamageBase), tier, player, Skills.SkillType.ElementalMagic);
        }

        /// <summary>
        /// Snapshot of every explosion value taken when the key is pressed; the pending detonation
        /// uses this copy, so a tier or config change during the wind-up does not alter the blast.
        /// </summary>
        private struct ExplosionStats
        {
            internal int Tier;
            internal float SelfCostFraction;
            internal float Cooldown;
            internal float FireDamage;
            internal float BluntDamage;
            internal float Radius;
            internal float Push;
            internal float Stagger;
        }

        /// <summary>
        /// Time.time at which the next auto-immolation may start; the spawn patch resets it to 0,
        /// so respawning clears the cooldown.
        /// </summary>
        private static float _autoImmolationReadyAt;
        /// <summary>
        /// Next Time.time at which the Update postfix runs coal cleanup and SyncLocalState, which
        /// limits those writes to once per second.
        /// </summary>
        private static float _nextLocalStateSync;
        /// <summary>
        /// HUD objects are created once by EnsureAbilityHud and reused; the refresh stamp is
        /// compared against unscaled time, so the HUD keeps updating when the time scale changes.
        /// </summary>
        private static GameObject _abilityHudRoot;
        private static float _nextAbilityHudRefresh;
        private static Image _autoImmolationHudIcon;
        private static Image _internalCombustionHudIcon;
        private static Text _autoImmolationKeyText;
        private static Text _internalCombustionKeyText;
        private static Text _autoImmolationStateText;
        private static Text _internalCombustionStateText;

        /// <summary>
        /// The asset bundle and the three prefabs loaded from it, cached across calls; each stays
        /// null if the bundle or asset is missing, and every spawn path checks for null.
        /// </summary>
        private static AssetBundle _muspelheimAssetBundle;
        private static GameObject _muspelheimGuardianFxPrefab;
        private static GameObject _muspelheimExplosionPrefab;
        private static GameObject _muspelheimExplosionFxPrefab;
        private static bool _searchedMuspelheimCustomPrefabs;
        /// <summary>
        /// Names already warned about, so a missing prefab logs once even though loading is
        /// retried.
        /// </summary>
        private static readonly HashSet<string> LoggedMissingMuspelheimPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// State of the single immolation that may be waiting to detonate; it is bound to one
        /// Player by reference, and HandlePendingAutoImmolation ignores any other player.
        /// </summary>
        private static bool _autoImmolationPending;
        private static float _autoImmolationDetonateAt;
        private static Player _autoImmolationPendingPlayer;
        private static ExplosionStats _autoImmolationPendingStats;
        /// <summary>
        /// Lockout state after a detonation: a player is exhausted only while the reference matches
        /// and Time.time is below _postImmolationExhaustionUntil.
        /// </summary>
        private static Player _postImmolationExhaustedPlayer;
        private static float _postImmolationExhaustionUntil;
        /// <summary>
        /// Stable hashes give the same int on every client, so a value written under one of these
        /// keys on one machine can be read under the same key on another.
        /// </summary>
        private static readonly int CoalStacksZdoHash = StringExtensionMethods.GetStableHashCode(CoalStacksCustomKey);
        private static readonly int CoalExpiresZdoHash = StringExtensionMethods.GetStableHashCode(CoalExpiresCustomKey);
        private static readonly int BossTierZdoHash = StringExtensionMethods.GetStableHashCode("LNE_MuspelheimBossTier");
        private static readonly int ExplosionVisualNonceZdoHash = StringExtensionMethods.GetStableHashCode("LNE_Muspelheim_ExplosionVisualNonce");
        private static readonly int ExplosionVisualXZdoHash = StringExtensionMethods.GetStableHashCode("LNE_Muspelheim_ExplosionVisualX");
        private static readonly int ExplosionVisualYZdoHash = StringExtensionMethods.GetStableHashCode("LNE_Muspelheim_ExplosionVisualY");
        private static readonly int ExplosionVisualZZdoHash = StringExtensionMethods.GetStableHashCode("LNE_Muspelheim_ExplosionVisualZ");

        /// <summary>
        /// Handles the immolation key: checks the cooldown, pays the health cost, starts the
        /// cooldown, plays the Guardian Power animation and effect, and schedules the blast. No
        /// damage is dealt here; HandlePendingAutoImmolation deals it once
        /// _autoImmolationDetonateAt passes.
        /// </summary>
        private static void TryAutoImmolation(Player player)
        {
            if (player == null || player.IsDead() || !IsMuspelheim(player))
            {
                return;
            }

            if (Time.time < _autoImmolationReadyAt)
            {
                // Ceil shows a partial second as a whole one, so 0.2 s left reads as 1 s rather
                // than 0.
                int remaining = Mathf.CeilToInt(_autoImmolationReadyAt - Time.time);
                Center(player, IsSpanish()
                    ? "Autoimolación en recarga: " + remaining + " s"
                    : LNE_Localization.English("Auto-Immolation cooldown: ") + remaining + " s");
                return;
            }

            // The stats are fixed at this moment and stored with the pending blast below.
            ExplosionStats stats = BuildExplosionStats(player);
            float maxHealth = GetMaxHealthSafe(player);
            float currentHealth = Mathf.Max(0f, player.GetHealth());
            // Example: 120 max health at a tier whose fraction is 0.5 gives a cost of 60, so at
            // least 61 current health is needed. At fraction 0 the cost is 0 and the health check
            // is skipped.
            float selfCost = Mathf.Max(0f, maxHealth * stats.SelfCostFraction);

            // Nunca se inmola ni se detona sin pagar su coste vital completo.
            if (selfCost > 0f && currentHealth - selfCost < 1f)
            {
                Center(player, IsSpanish()
                    ? "No tienes suficiente fuego vital para inmolarte."
                    : LNE_Localization.English("You do not have enough vital fire to immolate yourself."));
                return;
            }

            // Health is paid at the key press, before the blast, and never drops below 1.
            if (selfCost > 0f)
            {
                SetHealthSafe(player, Mathf.Max(1f, currentHealth - selfCost));
            }

            // The cooldown starts now rather than at detonation, and nothing restores the paid
            // health or the cooldown if the pending blast is later cleared by death or by the
            // system being switched off.
            _autoImmolationReadyAt = Time.time + stats.Cooldown;

            // La tecla pone en carga la inmolación. El estallido se difiere
            // hasta que avanza la animación del poder del Guardián.
            float guardianPowerDuration = PlayMuspelheimGuardianPowerAndFx(player);
            // The blast fires at 78% of the animation duration, bounded to 0.55–1.35 s. With no
            // clip found the duration is 1.15 s, giving 0.897 s. A 2 s clip becomes 2.05 s, which
            // gives 1.599 s, and the clamp cuts that to 1.35 s.
            float detonationDelay = Mathf.Clamp(guardianPowerDuration * 0.78f, 0.55f, 1.35f);
            _autoImmolationPending = true;
            _autoImmolationPendingPlayer = player;
            _autoImmolationPendingStats = stats;
            _autoImmolationDetonateAt = Time.time + detonationDelay;

            Center(player, IsSpanish()
                ? "🔥 Tu fuego interior se desata..."
                : LNE_Localization.English("🔥 Your inner fire erupts..."));
        }

        /// <summary>
        /// Called every frame from the Update postfix, before the lockout check. It acts only for
        /// the player that queued the blast, and only after the delay has passed.
        /// </summary>
        private static void HandlePendingAutoImmolation(Player player)
        {
            if (!_autoImmolationPending || player == null || !ReferenceEquals(_autoImmolationPendingPlayer, player))
            {
                return;
            }

            if (Time.time < _autoImmolationDetonateAt)
            {
                return;
            }

            // The stats are copied before clearing because ClearPendingAutoImmolation resets the
            // stored struct. Because clearing happens before the death check, a blast whose owner
            // died is dropped rather than retried next frame.
            ExplosionStats stats = _autoImmolationPendingStats;
            ClearPendingAutoImmolation();

            if (player.IsDead() || !IsMuspelheim(player))
            {
                return;
            }

            // Order: spawn the local visual, publish and broadcast the point to other clients,
            // deal damage, then start the lockout. The damage is computed here, on the immolating
            // player's client.
            Vector3 point = player.GetCenterPoint();
            SpawnBlobLavaExplosionVisual(point);
            BroadcastExplosion(player, point);
            ApplyExplosionDamage(player, point, stats);
            StartPostImmolationExhaustion(player);

            // Dominio del Fuego solo añade mensaje adicional; no usa un sonido independiente.
            if (stats.SelfCostFraction <= 0.001f)
            {
                Center(player, IsSpanish()
                    ? "🔥 DOMINIO ABSOLUTO — ¡AUTOIMOLACIÓN!"
                    : LNE_Localization.English("🔥 ABSOLUTE MASTERY — AUTO-IMMOLATION!"));
            }
            else
            {
                Center(player, IsSpanish()
                    ? "🔥 ¡AUTOIMOLACIÓN!"
                    : LNE_Localization.English("🔥 AUTO-IMMOLATION!"));
            }
        }

        /// <summary>
        /// Resets the pending-blast fields to their idle values; called on spawn, on destroy, on
        /// death, when the system is off, and before each detonation.
        /// </summary>
        private static void ClearPendingAutoImmolation()
        {
            _autoImmolationPending = false;
            _autoImmolationDetonateAt = 0f;
            _autoImmolationPendingPlayer = null;
            _autoImmolationPendingStats = default(ExplosionStats);
        }

        /// <summary>
        /// Starts the lockout for the configured duration, floored at 0, and kneels at once; with a
        /// duration of 0 the lockout ends on the next Update.
        /// </summary>
        private static void StartPostImmolationExhaustion(Player player)
        {
            if (player == null || player.IsDead())
            {
                return;
            }

            _postImmolationExhaustedPlayer = player;
            _postImmolationExhaustionUntil = Time.time + Mathf.Max(0f, ConfigValue(
                LNE_RaceServerConfig.MuspelheimPostImmolationExhaustionDuration, PostImmolationExhaustionDuration));
            TryStartKneel(player);
        }

        /// <summary>
        /// Returns true while the lockout holds, which makes the Update postfix return early and
        /// skip state sync and key handling. When the time runs out, it clears the lockout, stops
        /// the emote and returns false on that frame.
        /// </summary>
        private static bool UpdatePostImmolationExhaustion(Player player)
        {
            if (!IsPostImmolationExhausted(player))
            {
                return false;
            }

            if (Time.time >= _postImmolationExhaustionUntil)
            {
                ClearPostImmolationExhaustion(true);
                return false;
            }

            try
            {
                // Kneels again whenever the emote has ended, so the pose lasts the whole lockout.
                if (!player.InEmote())
                {
                    TryStartKneel(player);
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Used by the movement, attack and jump patches; the reference check keeps the lockout to
        /// the player who detonated.
        /// </summary>
        private static bool IsPostImmolationExhausted(Player player)
        {
            return player != null
                && ReferenceEquals(_postImmolationExhaustedPlayer, player)
                && Time.time < _postImmolationExhaustionUntil;
        }

        /// <summary>
        /// An exception from StartEmote is logged and swallowed, so a failed kneel leaves the
        /// lockout running without the pose.
        /// </summary>
        private static void TryStartKneel(Player player)
        {
            if (player == null || player.IsDead())
            {
                return;
            }

            try
            {
                player.StartEmote(PostImmolationEmote, false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] No se pudo iniciar kneel: " + ex.Message);
            }
        }

        /// <summary>
        /// The fields are cleared first, so the lockout ends even if StopEmote throws. OnDestroy
        /// passes false to avoid stopping the emote on a player that is being torn down.
        /// </summary>
        private static void ClearPostImmolationExhaustion(bool stopEmote)
        {
            Player player = _postImmolationExhaustedPlayer;
            _postImmolationExhaustedPlayer = null;
            _postImmolationExhaustionUntil = 0f;

            if (!stopEmote || player == null)
            {
                return;
            }

            try
            {
                player.StopEmote();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cooldown, radius, push and stagger are each a base plus a per-boss step times
        /// LNE_DeepNorthProgress.RewardTier(tier). For example, a reward tier of 4 gives a cooldown
        /// of 60 − 8.6 = 51.4 s and a radius of 4 + 1.1428 ≈ 5.14 m. Cooldown, push and stagger are
        /// floored at 0 and the radius at 0.5 m.
        /// </summary>
        private static ExplosionStats BuildExplosionStats(Player player)
        {
            int tier = GetBossTier(player);

            return new ExplosionStats
            {
                Tier = tier,
                SelfCostFraction = GetSelfCostFraction(tier),
                Cooldown = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationCooldownBase, AutoImmolationCooldownBase)
                    - ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationCooldownReductionPerBoss, AutoImmolationCooldownReductionPerBoss)
                      * LNE_DeepNorthProgress.RewardTier(tier)),
                FireDamage = GetImmolationFireDamage(player, tier),
                BluntDamage = GetImmolationBluntDamage(player, tier),
                Radius = Mathf.Max(0.5f, ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationRadiusBase, AutoImmolationRadiusBase)
                    + ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationRadiusPerBoss, AutoImmolationRadiusPerBoss)
                      * LNE_DeepNorthProgress.RewardTier(tier)),
                Push = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationPushBase, AutoImmolationPushBase)
                    + ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationPushPerBoss, AutoImmolationPushPerBoss)
                      * LNE_DeepNorthProgress.RewardTier(tier)),
                Stagger = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationStaggerBase, AutoImmolationStaggerBase)
                    + ConfigValue(LNE_RaceServerConfig.MuspelheimAutoImmolationStaggerPerBoss, AutoImmolationStaggerPerBoss)
                      * LNE_DeepNorthProgress.RewardTier(tier))
            };
        }

        /// <summary>
        /// Returns the fraction of max health sacrificed at a tier clamped to 0..8. A configured
        /// list of nine values is indexed directly. Entries above 1 are read as percentages and
        /// divided by 100, so "50" and "0.5" both give 0.5, while "1" stays a full 1.0. A missing
        /// or unparsable entry falls back to the built-in array.
        /// </summary>
        internal static float GetSelfCostFractionForTier(int tier)
        {
            // Built-in fractions for tiers 0 through 8; index 7 is 0.06 and index 8 is 0, matching
            // the default config string.
            float[] defaults =
            {
                SelfCostBase, SelfCostEikthyr, SelfCostElder, SelfCostBonemass,
                SelfCostModer, SelfCostYagluth, SelfCostQueen, 0.06f, SelfCostFader
            };
            int clamped = Mathf.Clamp(tier, 0, 8);
            string raw = ConfigValue(LNE_RaceServerConfig.MuspelheimSelfHealthCostByBossTier, "80,70,60,50,40,30,20,6,0");
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // Commas, semicolons and pipes are all accepted as separators, and empty entries
                // are dropped, so "80,,70" counts as two values. A decimal comma such as "0,5"
                // would therefore split into two entries.
                string[] values = raw.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                // An eight-value list has no ninth tier: tier 8 reads the eighth value, and tier 7
                // averages the seventh and eighth. Example: a list ending in "20,0" gives (0.20 +
                // 0) / 2 = 0.10 at tier 7. If either value fails to parse at tier 7, the code
                // falls through and reads the eighth entry.
                if (values.Length == 8 && clamped >= 7)
                {
                    // Configuración antigua de ocho valores: el último tramo reutiliza el octavo
                    // valor y el tramo intermedio promedia los dos últimos.
                    if (clamped == 8)
                    {
                        clamped = 7;
                    }
                    else if (float.TryParse(values[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float legacySeventhCost)
                        && float.TryParse(values[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float legacyEighthCost))
                    {
                        // Los valores antiguos podían guardarse como porcentaje humano.
                        if (legacySeventhCost > 1f) legacySeventhCost /= BossCreditRange;
                        if (legacyEighthCost > 1f) legacyEighthCost /= BossCreditRange;
                        return Mathf.Clamp01((legacySeventhCost + legacyEighthCost) * 0.5f);
                    }
                }

                // Each entry is trimmed and parsed with the invariant culture, so "0.5" reads the
                // same on every locale.
                if (values.Length > clamped
                    && float.TryParse(values[clamped].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float configured))
                {
                    // Se acepta porcentaje almacenado por comodidad: 80 → 0,80.
                    if (configured > 1f) configured /= BossCreditRange;
                    return Mathf.Clamp01(configured);
                }
            }

            // The fallback indexes by the unmodified tier, so the eight-value remap of tier 8 to
            // index 7 affects only the configured list.
            return Mathf.Clamp01(defaults[Mathf.Clamp(tier, 0, 8)]);
        }

        private static float GetSelfCostFraction(int tier)
        {
            return GetSelfCostFractionForTier(tier);
        }

        private static float ClampFraction(float value)
        {
            return Mathf.Clamp(value, 0f, 0.99f);
        }

        /// <summary>
        /// Hits every character within the radius that passes the filters, giving each one a
        /// HitData with fire and blunt damage, push and stagger taken from the snapshot.
        /// </summary>
        private static void ApplyExplosionDamage(Player attacker, Vector3 point, ExplosionStats stats)
        {
            if (attacker == null || attacker.IsDead())
            {
                return;
            }

            var characters = new List<Character>();
            // GetCharactersInRange fills the list; the seen set makes sure a character listed
            // twice is hit only once by one blast.
            Character.GetCharactersInRange(point, stats.Radius, characters);

            var seen = new HashSet<Character>();

            foreach (Character target in characters)
            {
                if (target == null || target == attacker || target.IsDead() || !seen.Add(target))
                {
                    continue;
                }

                // Non-player characters are always valid targets; other players are valid only
                // when both sides have PvP on (see CanDamage).
                if (!CanDamage(attacker, target))
                {
                    continue;
                }

                // Muspelheim no daña ni desplaza a criaturas domesticadas.
                try { if (target.IsTamed()) continue; }
                catch { }

                // Cualquier enemigo o jugador válido dentro del radio recibe el impacto,
                // incluidos objetivos detrás de terreno/objetos que llegan a estar en rango.
                Vector3 dir = target.GetCenterPoint() - point;
                // When a target's centre coincides with the blast point the direction would be
                // zero, so the attacker's facing is used instead.
                if (dir.sqrMagnitude < 0.001f)
                {
                    dir = attacker.transform.forward;
                }

                // Raising y to at least 0.12 before normalizing gives every push an upward part.
                // Example: (3, −1, 4) becomes (3, 0.12, 4), about (0.60, 0.024, 0.80) after
                // normalizing.
                dir.y = Mathf.Max(0.12f, dir.y);
                dir.Normalize();

                // A new HitData is made for each target because Damage can modify the instance it
                // receives; the coal patch below multiplies its m_fire.
                var hit = new HitData();
                hit.m_damage = new HitData.DamageTypes
                {
                    m_fire = stats.FireDamage,
                    m_blunt = stats.BluntDamage
                };
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_pushForce = stats.Push;
                hit.m_backstabBonus = 1f;
                hit.m_staggerMultiplier = stats.Stagger;
                hit.m_skill = Skills.SkillType.ElementalMagic;

                try
                {
                    hit.m_skillLevel = attacker.GetSkillLevel(Skills.SkillType.ElementalMagic);
                }
                catch
                {
                    // Si el skill no puede leerse, el impacto se aplica sin nivel de habilidad.
                }

                // Setting the attacker is what lets the coal patch find this player and add its
                // fire bonus to the blast.
                hit.SetAttacker(attacker);
                target.Damage(hit);
            }
        }

        /// <summary>
        /// Starts the Guardian Power animation and effect, then returns a duration in seconds for
        /// the detonation delay: the clip length plus 0.05, kept within 0.65–3 s, or 1.15 s when
        /// there is no player or no clip.
        /// </summary>
        private static float PlayMuspelheimGuardianPowerAndFx(Player player)
        {
            if (player == null) return 1.15f;

            TryPlayGuardianPowerAnimation(player);

            // El VFX trae sus propios AudioSource; se silencian al instanciarlo y el visual permanece intacto.
            SpawnMuspelheimCustomPrefab(GetMuspelheimCustomPrefab(MuspelheimGuardianFxPrefabName), player.GetCenterPoint(), player.transform.rotation, 6f);

            // The clip is searched by name again here; it is not passed back from the animation
            // step (see FindAnimationClipByName).
            AnimationClip guardianClip = FindAnimationClipByName(GuardianPowerClipName);
            return guardianClip != null ? Mathf.Clamp(guardianClip.length + AutoImmolationStaggerPerBoss, 0.65f, 3f) : 1.15f;
        }

        private static void SpawnBlobLavaExplosionVisual(Vector3 position)
        {
            // Inmolación: usar los prefabs custom cargados con RegisterAssetBundle("obleto", "assets").
            // El VFX y el GameObject de explosión se instancian por separado en runtime sin activar
            // sus AudioSource internos.
            SpawnMuspelheimCustomPrefab(GetMuspelheimCustomPrefab(MuspelheimExplosionPrefabName), position, Quaternion.identity, 8f);

            // Efecto FX proveniente del mismo AssetBundle.
            SpawnMuspelheimCustomPrefab(GetMuspelheimCustomPrefab(MuspelheimExplosionFxPrefabName), position, Quaternion.identity, 8f);
        }

        /// <summary>
        /// Opens the bundle through ItemManager.PrefabManager and caches it; a failed open leaves
        /// the cache null, so the next call tries again.
        /// </summary>
        private static AssetBundle GetMuspelheimAssetBundle()
        {
            if (_muspelheimAssetBundle != null) return _muspelheimAssetBundle;

            try
            {
                _muspelheimAssetBundle = ItemManager.PrefabManager.RegisterAssetBundle(MuspelheimAssetBundleName, MuspelheimAssetFolder);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] No se pudo abrir AssetBundle 'obleto': " + ex.Message);
                _muspelheimAssetBundle = null;
            }

            return _muspelheimAssetBundle;
        }

        /// <summary>
        /// Loads the three prefabs from the bundle. The early return needs all three to be present,
        /// so while any one is missing every call loads from the bundle again; the missing-prefab
        /// log is deduplicated, so the warnings do not repeat.
        /// </summary>
        private static void EnsureMuspelheimCustomPrefabsLoaded()
        {
            if (_searchedMuspelheimCustomPrefabs
                && _muspelheimGuardianFxPrefab != null
                && _muspelheimExplosionPrefab != null
                && _muspelheimExplosionFxPrefab != null)
            {
                return;
            }

            AssetBundle bundle = GetMuspelheimAssetBundle();
            if (bundle == null) return;

            // Set only after a bundle is obtained, so a missing bundle does not count as a
            // finished search.
            _searchedMuspelheimCustomPrefabs = true;

            try
            {
                _muspelheimGuardianFxPrefab = bundle.LoadAsset<GameObject>(MuspelheimGuardianFxPrefabName);
                _muspelheimExplosionPrefab = bundle.LoadAsset<GameObject>(MuspelheimExplosionPrefabName);
                _muspelheimExplosionFxPrefab = bundle.LoadAsset<GameObject>(MuspelheimExplosionFxPrefabName);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] Error cargando prefabs custom: " + ex.Message);
            }

            LogMissingMuspelheimPrefab(MuspelheimGuardianFxPrefabName, _muspelheimGuardianFxPrefab);
            LogMissingMuspelheimPrefab(MuspelheimExplosionPrefabName, _muspelheimExplosionPrefab);
            LogMissingMuspelheimPrefab(MuspelheimExplosionFxPrefabName, _muspelheimExplosionFxPrefab);
        }

        /// <summary>
        /// Maps a prefab name, ignoring case, to its cached field; any other name yields null,
        /// which SpawnMuspelheimCustomPrefab treats as nothing to spawn.
        /// </summary>
        private static GameObject GetMuspelheimCustomPrefab(string prefabName)
        {
            EnsureMuspelheimCustomPrefabsLoaded();

            if (string.Equals(prefabName, MuspelheimGuardianFxPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return _muspelheimGuardianFxPrefab;
            }

            if (string.Equals(prefabName, MuspelheimExplosionPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return _muspelheimExplosionPrefab;
            }

            if (string.Equals(prefabName, MuspelheimExplosionFxPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return _muspelheimExplosionFxPrefab;
            }

            return null;
        }

        /// <summary>
        /// Warns once per name when a prefab is null; HashSet.Add returns false for a name that has
        /// already been logged.
        /// </summary>
        private static void LogMissingMuspelheimPrefab(string prefabName, GameObject prefab)
        {
            if (prefab != null || string.IsNullOrWhiteSpace(prefabName) || !LoggedMissingMuspelheimPrefabs.Add(prefabName))
            {
                return;
            }

            Debug.LogWarning("[LNE Muspelheim] Falta prefab custom '" + prefabName + "' en AssetBundle 'obleto'.");
        }

        /// <summary>
        /// Clones a prefab as a short-lived visual. The explosion prefabs are cloned inactive and
        /// stripped of gameplay components. Every clone has its audio stopped and muted, its
        /// renderers enabled and its particle systems played, and is destroyed after destroyAfter
        /// seconds.
        /// </summary>
        private static void SpawnMuspelheimCustomPrefab(GameObject prefab, Vector3 position, Quaternion rotation, float destroyAfter)
        {
            if (prefab == null) return;

            GameObject instance = null;
            // Only the two explosion prefabs are stripped; the Guardian Power effect keeps all its
            // components, apart from the audio muting below.
            bool sanitizeAsDormantTemplate = SameName(prefab.name, MuspelheimExplosionPrefabName)
                || SameName(prefab.name, MuspelheimExplosionFxPrefabName);
            // The template's own active flag is remembered so the finally block can restore it
            // once the inactive clone has been made.
            bool previousActiveState = prefab.activeSelf;

            try
            {
                // Los prefabs de explosión se clonan desactivados para que sus componentes
                // no arranquen antes de limpiarlos.
                if (sanitizeAsDormantTemplate) prefab.SetActive(false);
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] No se pudo clonar prefab custom '" + prefab.name + "': " + ex.Message);
            }
            finally
            {
                if (sanitizeAsDormantTemplate)
                {
                    try { prefab.SetActive(previousActiveState); } catch { }
                }
            }

            // A failed Instantiate was already logged above, so there is nothing left to prepare.
            if (instance == null) return;

            try
            {
                // The suffix tells runtime clones apart from the template in the scene hierarchy.
                instance.name = prefab.name + "_LNE_Runtime";

                // La Inmolación usa el GameObject custom como carcasa visual.
                // Retiramos los componentes de control, colisiones y físicas, y conservamos renderers/materiales.
                if (sanitizeAsDormantTemplate)
                {
                    // This runs while the clone is still inactive, so the removed components never
                    // receive Awake or OnEnable.
                    SanitizeMuspelheimExplosionVisual(instance);
                }

                // Las fuentes de audio se silencian, pero conservamos partículas y renderers.
                foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source == null)
                    {
                        continue;
                    }

                    try
                    {
                        source.Stop();
                        source.playOnAwake = false;
                        source.mute = true;
                        source.volume = 0f;
                    }
                    catch
                    {
                    }
                }

                // The clone is activated only after stripping and muting, so the components that
                // remain start in their prepared state.
                if (!instance.activeSelf) instance.SetActive(true);

                // Renderers are forced on in case the template has some of them disabled or forced
                // off.
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                }

                // Inactive child objects that hold particle systems are switched on, and each
                // system is played together with its children.
                foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles == null)
                    {
                        continue;
                    }

                    if (!particles.gameObject.activeSelf) particles.gameObject.SetActive(true);
                    particles.Play(true);
                }

                // A destroyAfter of 0 or less leaves the clone alive; the callers here pass 6 s
                // for the Guardian effect and 8 s for each explosion part.
                if (destroyAfter > 0f)
                {
                    UnityEngine.Object.Destroy(instance, destroyAfter);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] No se pudo preparar visual custom '" + prefab.name + "': " + ex.Message);
                // A clone that fails partway through setup is destroyed rather than left
                // half-prepared in the scene.
                try { UnityEngine.Object.Destroy(instance); } catch { }
            }
        }

        /// <summary>
        /// Removes components matched by type name (Aoe, Projectile, TerrainOp, ZNetView,
        /// ZSyncTransform), plus every collider and rigidbody, while keeping renderers and
        /// particles. DestroyImmediate is needed because Destroy waits until the end of the frame,
        /// and the clone is activated right after this call.
        /// </summary>
        private static void SanitizeMuspelheimExplosionVisual(GameObject root)
        {
            if (root == null) return;

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                string typeName = behaviour.GetType().Name;
                bool controlComponent = string.Equals(typeName, "Aoe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typeName, "Projectile", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typeName, "TerrainOp", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typeName, "ZNetView", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typeName, "ZSyncTransform", StringComparison.OrdinalIgnoreCase);

                if (!controlComponent)
                {
                    continue;
                }

                try { UnityEngine.Object.DestroyImmediate(behaviour); }
                catch { }
            }

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                try { UnityEngine.Object.DestroyImmediate(collider); }
                catch { }
            }

            Rigidbody[] rigidbodies = root.GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                {
                    continue;
                }

                try { UnityEngine.Object.DestroyImmediate(rigidbody); }
                catch { }
            }
        }

        /// <summary>
        /// Tries three ways to play the Guardian Power motion, in order, each wrapped so that a
        /// failure moves on to the next: a SetTrigger(string) call on the character's m_zanim
        /// object found by reflection, a trigger and crossfade on the Visual animator, and a
        /// PlayableGraph that plays the clip directly.
        /// </summary>
        private static void TryPlayGuardianPowerAnimation(Player player)
        {
            if (player == null) return;

            try
            {
                // The field is looked up on Character with both public and non-public flags; a
                // missing field or method simply skips this step.
                FieldInfo zanimField = typeof(Character).GetField("m_zanim", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (zanimField != null)
                {
                    object zanim = zanimField.GetValue(player);
                    if (zanim != null)
                    {
                        MethodInfo setTrigger = zanim.GetType().GetMethod("SetTrigger", new Type[] { typeof(string) });
                        if (setTrigger != null)
                        {
                            setTrigger.Invoke(zanim, new object[] { GuardianPowerTriggerName });
                        }
                    }
                }
            }
            catch
            {
            }

            // Respaldo visual: reproducir directamente el clip GuardianPower sobre el Animator Visual.
            // Usa PlayableGraph para no depender solo de que el trigger exista en el controlador.
            Animator animator = GetMainVisualAnimator(player);
            if (animator != null)
            {
                try
                {
                    // Forces the animator on, at normal speed and animating even off screen, so
                    // the trigger and crossfade take effect.
                    animator.enabled = true;
                    animator.speed = 1f;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                    // The trigger is reset first so that one left set earlier does not stack with
                    // this one; it is set only when the controller has a trigger parameter with
                    // that name.
                    if (AnimatorHasParameter(animator, GuardianPowerTriggerName, AnimatorControllerParameterType.Trigger))
                    {
                        animator.ResetTrigger(GuardianPowerTriggerName);
                        animator.SetTrigger(GuardianPowerTriggerName);
                    }

                    TryCrossFadeAnimatorState(animator, GuardianPowerTriggerName);
                }
                catch
                {
                }
            }

            // Runs whether or not the earlier steps worked.
            TryPlayGuardianPowerClipWithPlayable(player);
        }

        /// <summary>
        /// Crossfades to the first state found, trying on each layer the bare name, then the "Base
        /// Layer." and "Base." prefixes. The 0.05 s transition time is the value of
        /// AutoImmolationStaggerPerBoss. Returns false when no layer has any of the candidate
        /// states.
        /// </summary>
        private static bool TryCrossFadeAnimatorState(Animator animator, string stateName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            string[] candidates = { stateName, "Base Layer." + stateName, "Base." + stateName };

            try
            {
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    foreach (string candidate in candidates)
                    {
                        int hash = Animator.StringToHash(candidate);
                        if (!animator.HasState(layer, hash))
                        {
                            continue;
                        }

                        animator.CrossFadeInFixedTime(hash, AutoImmolationStaggerPerBoss, layer);
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Plays the clip through a new PlayableGraph, driven by game time and bound to the Visual
        /// animator. The graph and the clip length, at least 0.1 s, are handed to a
        /// LNE_MuspelheimPlayableGraphDestroyer on a new GameObject; nothing else in this class
        /// keeps a reference to the graph.
        /// </summary>
        private static bool TryPlayGuardianPowerClipWithPlayable(Player player)
        {
            AnimationClip clip = FindAnimationClipByName(GuardianPowerClipName);
            if (player == null || clip == null)
            {
                return false;
            }

            Animator animator = GetMainVisualAnimator(player);
            if (animator == null) return false;

            try
            {
                animator.enabled = true;
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // Putting the player ID in the graph name gives each player's graph a distinct
                // name.
                PlayableGraph graph = PlayableGraph.Create("LNE_MuspelheimGuardianPowerGraph_" + player.GetPlayerID());
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                var clipPlayable = AnimationClipPlayable.Create(graph, clip);
                clipPlayable.SetApplyFootIK(true);
                clipPlayable.SetTime(0d);
                clipPlayable.SetSpeed(1d);

                var output = AnimationPlayableOutput.Create(graph, "LNE_MuspelheimGuardianPowerOutput", animator);
                output.SetSourcePlayable(clipPlayable);
                graph.Play();

                GameObject destroyer = new GameObject("LNE_MuspelheimGuardianPowerGraphDestroyer");
                LNE_MuspelheimPlayableGraphDestroyer cleanup = destroyer.AddComponent<LNE_MuspelheimPlayableGraphDestroyer>();
                cleanup.Init(graph, Mathf.Max(0.1f, clip.length));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a clip by name, ignoring case and a trailing "(Clone)".
        /// Resources.FindObjectsOfTypeAll also returns loaded assets that are not in any scene. If
        /// no loose clip matches, the clips referenced by every loaded animator controller are
        /// searched. Returns the first match, or null.
        /// </summary>
        private static AnimationClip FindAnimationClipByName(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName)) return null;

            try
            {
                AnimationClip[] allClips = Resources.FindObjectsOfTypeAll<AnimationClip>();
                foreach (AnimationClip clip in allClips)
                {
                    if (clip == null) continue;
                    if (string.Equals(CleanName(clip.name), CleanName(clipName), StringComparison.OrdinalIgnoreCase))
                    {
                        return clip;
                    }
                }

                RuntimeAnimatorController[] controllers = Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>();
                foreach (RuntimeAnimatorController controller in controllers)
                {
                    if (controller == null || controller.animationClips == null) continue;

                    foreach (AnimationClip clip in controller.animationClips)
                    {
                        if (clip == null) continue;
                        if (string.Equals(CleanName(clip.name), CleanName(clipName), StringComparison.OrdinalIgnoreCase))
                        {
                            return clip;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Prefers the Animator on the player's direct child named Visual; otherwise it searches
        /// every descendant, inactive ones included, for an Animator whose object is named Visual.
        /// </summary>
        private static Animator GetMainVisualAnimator(Player player)
        {
            if (player == null) return null;

            Transform visual = player.transform.Find("Visual");
            if (visual != null)
            {
                Animator animator = visual.GetComponent<Animator>();
                if (animator != null) return animator;
            }

            try
            {
                Animator[] animators = player.GetComponentsInChildren<Animator>(true);
                foreach (Animator animator in animators)
                {
                    if (animator == null) continue;
                    if (string.Equals(animator.name, "Visual", StringComparison.OrdinalIgnoreCase))
                    {
                        return animator;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Looks through the controller's parameters for one of the given type whose name matches,
        /// ignoring case; an exception counts as not found.
        /// </summary>
        private static bool AnimatorHasParameter(Animator animator, string parameterName, AnimatorControllerParameterType type)
        {
            if (animator == null || string.IsNullOrWhiteSpace(parameterName)) return false;

            try
            {
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter == null || parameter.type != type) continue;
                    if (string.Equals(parameter.name, parameterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Eats one coal for a fire stack: it needs the buff enabled and coal in the inventory,
        /// adds one stack up to the maximum, and restarts the timer for all stacks.
        /// </summary>
        private static void TryConsumeCoal(Player player)
        {
            if (player == null || !ConfigValue(LNE_RaceServerConfig.MuspelheimCoalBuffEnabled, CoalBuffEnabled)) return;

            if (!HasCoal(player, 1))
            {
                Center(player, IsSpanish()
                    ? "Necesitas Carbón para alimentar tu fuego interior."
                    : LNE_Localization.English("You need Coal to feed your inner fire."));
                return;
            }

            // At the cap the stack count stays the same, but the coal is still eaten and the timer
            // refreshed: with a maximum of 5 and 5 current stacks, nextStacks stays 5.
            int maxStacks = Mathf.Max(1, ConfigValue(LNE_RaceServerConfig.MuspelheimCoalMaxStacks, CoalMaxStacks)); // Cada Carbón consumido reinicia la duración.
            int currentStacks = GetCoalStacks(player);
            int nextStacks = Mathf.Clamp(currentStacks + 1, 1, maxStacks);

            // Stacks are computed before the coal is consumed, and the state is written only if
            // ConsumeCoal succeeded.
            if (!ConsumeCoal(player, 1)) return;

            // The expiry is wall-clock Unix seconds: now plus the configured duration, at least 1
            // s.
            double expires = CurrentUnixSeconds() + Mathf.Max(1f, ConfigValue(LNE_RaceServerConfig.MuspelheimCoalBuffDuration, CoalBuffDuration));
            SetCoalState(player, nextStacks, expires);
            int tier = GetBossTier(player);
            float perStack = GetCoalBonusPerStack(tier);
            // Percentage shown: 3 stacks × 0.03 × 100 = 9%.
            int percent = Mathf.RoundToInt(nextStacks * perStack * 100f);
            Center(player, IsSpanish()
                ? "🔥 COMBUSTIÓN INTERNA x" + nextStacks + "  |  +" + percent + "% daño de Fuego"
                : LNE_Localization.English("🔥 INTERNAL COMBUSTION x") + nextStacks + "  |  +" + percent + LNE_Localization.English("% Fire damage"));
        }

        /// <summary>
        /// Per-stack fire bonus, interpolated from the base value (0.03) to the top value (0.04) by
        /// LNE_DeepNorthProgress.Between(tier, 6, 8). Mathf.Lerp clamps its factor to 0..1, so the
        /// result stays between the two configured values, floored at 0.
        /// </summary>
        private static float GetCoalBonusPerStack(int bossTier)
        {
            float unlaharBonus = ConfigValue(LNE_RaceServerConfig.MuspelheimCoalFireBonusPerStack, CoalFireBonusPerStack);
            float faderBonus = ConfigValue(LNE_RaceServerConfig.MuspelheimCoalFaderFireBonusPerStack, CoalFaderFireBonusPerStack);
            float progress = LNE_DeepNorthProgress.Between(bossTier, 6, 8);
            return Mathf.Max(0f, Mathf.Lerp(unlaharBonus, faderBonus, progress));
        }

        /// <summary>
        /// Removes the buff once the stored expiry has passed; an expiry of 0 or less means there
        /// is no buff, and it is left alone.
        /// </summary>
        private static void CleanupCoalBuff(Player player)
        {
            if (player == null) return;
            double expires = GetCoalExpiry(player);
            if (expires <= 0d) return;
            if (CurrentUnixSeconds() <= expires) return;
            SetCoalState(player, 0, 0d);
        }

        /// <summary>
        /// Returns the live stack count, or 0 once the expiry has passed, even if the stored count
        /// has not been cleared yet. The local player reads m_customData first; every player falls
        /// back to the ZDO copy, which is the only source for remote players.
        /// </summary>
        internal static int GetCoalStacksForCompendium(Player player)
        {
            if (player == null) return 0;

            double expires = GetCoalExpiry(player);
            if (expires <= 0d || CurrentUnixSeconds() > expires)
            {
                return 0;
            }

            if (ReferenceEquals(player, Player.m_localPlayer))
            {
                try
                {
                    if (player.m_customData != null
                        && player.m_customData.TryGetValue(CoalStacksCustomKey, out string local)
                        && int.TryParse(local, out int parsedLocal))
                    {
                        return Mathf.Max(0, parsedLocal);
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        return Mathf.Max(0, zdo.GetInt(CoalStacksZdoHash, 0));
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        private static int GetCoalStacks(Player player)
        {
            return GetCoalStacksForCompendium(player);
        }

        /// <summary>
        /// Uses the same two sources as the stack count: m_customData for the local player,
        /// otherwise the ZDO string. An empty or unparsable string gives 0, which means no buff.
        /// </summary>
        private static double GetCoalExpiry(Player player)
        {
            if (player == null) return 0d;

            if (ReferenceEquals(player, Player.m_localPlayer))
            {
                try
                {
                    if (player.m_customData != null
                        && player.m_customData.TryGetValue(CoalExpiresCustomKey, out string local)
                        && double.TryParse(local, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedLocal))
                    {
                        return parsedLocal;
                    }
                }
                catch
                {
                }
            }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        string raw = zdo.GetString(CoalExpiresZdoHash, "");
                        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double expires))
                        {
                            return expires;
                        }
                    }
                }
            }
            catch
            {
            }

            return 0d;
        }

        /// <summary>
        /// Writes the buff to both m_customData and the ZDO. Zero stacks or no expiry removes both
        /// keys locally and writes 0 and an empty string to the ZDO.
        /// </summary>
        private static void SetCoalState(Player player, int stacks, double expiresAt)
        {
            if (player == null) return;

            stacks = Mathf.Max(0, stacks);

            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            if (stacks <= 0 || expiresAt <= 0d)
            {
                player.m_customData.Remove(CoalStacksCustomKey);
                player.m_customData.Remove(CoalExpiresCustomKey);
            }
            else
            {
                player.m_customData[CoalStacksCustomKey] = stacks.ToString(CultureInfo.InvariantCulture);
                // The "R" format round-trips the double, so parsing it back gives exactly the
                // stored expiry.
                player.m_customData[CoalExpiresCustomKey] = expiresAt.ToString("R", CultureInfo.InvariantCulture);
            }

            // The ZDO write is skipped without error when the net view is missing or invalid;
            // SyncLocalState rewrites the ZDO later from m_customData.
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        zdo.Set(CoalStacksZdoHash, stacks);
                        zdo.Set(CoalExpiresZdoHash, expiresAt > 0d ? expiresAt.ToString("R", CultureInfo.InvariantCulture) : "");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Per-smelter cache holding the best bonus found and the time of the next scan.
        /// </summary>
        private sealed class FurnaceCache
        {
            internal float NextScan;
            internal float Bonus;
        }

        /// <summary>
        /// Keyed by Unity instance ID; an entry is added for every smelter checked, and this code
        /// never removes entries.
        /// </summary>
        private static readonly Dictionary<int, FurnaceCache> FurnaceBonuses = new Dictionary<int, FurnaceCache>();

        /// <summary>
        /// Returns the highest speed bonus among living Muspelheim players within the radius of the
        /// smelter. It rescans at most once per scan interval and otherwise returns the cached
        /// value. Only the best bonus applies, so two nearby players do not stack.
        /// </summary>
        private static float GetNearbyFurnaceBonus(Smelter smelter)
        {
            if (smelter == null) return 0f;

            int id = smelter.GetInstanceID();
            if (!FurnaceBonuses.TryGetValue(id, out FurnaceCache cache) || cache == null)
            {
                cache = new FurnaceCache();
                FurnaceBonuses[id] = cache;
            }

            if (Time.time < cache.NextScan) return cache.Bonus;

            // NextScan and Bonus are set before scanning, so an empty result is also cached until
            // the next interval.
            cache.NextScan = Time.time + Mathf.Max(0.25f, ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceScanInterval, LivingFurnaceScanInterval));
            cache.Bonus = 0f;

            float radius = Mathf.Max(1f, ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceRadius, LivingFurnaceRadius));
            float radiusSqr = radius * radius;
            List<Player> players = Player.GetAllPlayers();
            // With a null player list the bonus already reset to 0 stays cached until the next
            // scan.
            if (players == null) return 0f;

            Vector3 furnacePos = smelter.transform.position;
            foreach (Player player in players)
            {
                if (player == null || player.IsDead() || !IsMuspelheim(player)) continue;
                // Distances are compared squared to avoid a square root: with the default 12 m
                // radius, the limit is 144.
                if ((player.transform.position - furnacePos).sqrMagnitude > radiusSqr) continue;

                int tier = GetBossTier(player);
                float playerBonus = GetFurnaceSpeedBonus(tier);
                // Max keeps the single best bonus rather than a sum.
                cache.Bonus = Mathf.Max(cache.Bonus, playerBonus);
            }

            return cache.Bonus;
        }

        /// <summary>
        /// Tier 5 and above interpolates from 0.20 to 0.25 by LNE_DeepNorthProgress.Between(tier,
        /// 6, 8); tiers 2–4 give 0.15, and tiers 0–1 give the base 0.10. Every branch is floored at
        /// 0.
        /// </summary>
        private static float GetFurnaceSpeedBonus(int tier)
        {
            if (tier >= 5) // Yagluth derrotado; a partir de aquí el bonus crece con los tramos finales.
            {
                float yagluthBonus = ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceYagluthBonus, LivingFurnaceYagluthBonus);
                float faderBonus = ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceFaderBonus, LivingFurnaceFaderBonus);
                float progress = LNE_DeepNorthProgress.Between(tier, 6, 8);
                return Mathf.Max(0f, Mathf.Lerp(yagluthBonus, faderBonus, progress));
            }
            if (tier >= 2) // Anciano derrotado o superior.
                return Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceElderBonus, LivingFurnaceElderBonus));
            return Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceBaseBonus, LivingFurnaceBaseBonus));
        }

        /// <summary>
        /// Only the smelter, charcoal kiln and blast furnace prefabs qualify; if
        /// Utils.GetPrefabName throws, the GameObject name without its "(Clone)" suffix is used
        /// instead.
        /// </summary>
        private static bool IsSupportedFurnace(Smelter smelter)
        {
            if (smelter == null) return false;

            string prefab = "";
            try { prefab = Utils.GetPrefabName(smelter.gameObject); }
            catch { prefab = CleanName(smelter.gameObject != null ? smelter.gameObject.name : ""); }

            return string.Equals(prefab, "smelter", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "charcoal_kiln", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "blastfurnace", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first Player among the patched method's arguments, or null when none of them
        /// is a Player.
        /// </summary>
        private static Player FindPlayerArgument(object[] args)
        {
            if (args == null) return null;

            for (int i = 0; i < args.Length; i++)
            {
                Player direct = args[i] as Player;
                if (direct != null) return direct;

                Humanoid humanoid = args[i] as Humanoid;
                if (humanoid is Player playerFromHumanoid)
                {
                    return playerFromHumanoid;
                }
            }

            return null;
        }

        /// <summary>
        /// Either Shift or Alt counts as the modifier for the vital-fuel and vital-spark actions.
        /// </summary>
        private static bool IsVitalInteractionModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift)
                || Input.GetKey(KeyCode.LeftAlt)
                || Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Adds fuel to a smelter in exchange for health. It refuses when the smelter has no fuel
        /// item, no fuel capacity or no valid ZDO, when its fuel is already within 0.01 of full, or
        /// when the cost would leave less than 1 health. Health is charged only after the RPC call
        /// succeeds.
        /// </summary>
        private static bool TryFeedFurnaceWithLife(Smelter smelter, Player player)
        {
            if (smelter == null || player == null)
            {
                return false;
            }

            if (smelter.m_fuelItem == null || smelter.m_maxFuel <= 0f || smelter.m_nview == null || !smelter.m_nview.IsValid() || smelter.m_nview.GetZDO() == null)
            {
                Center(player, IsSpanish()
                    ? "Este horno no tiene un depósito de combustible vitalizable."
                    : LNE_Localization.English("This furnace has no fuel reservoir to feed with vital fire."));
                return false;
            }

            // Fuel is read from the smelter's ZDO, the networked copy of its state.
            float currentFuel = smelter.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (currentFuel >= smelter.m_maxFuel - 0.01f)
            {
                Center(player, IsSpanish()
                    ? "🔥 El horno ya está lleno de combustible."
                    : LNE_Localization.English("🔥 The furnace is already full of fuel."));
                return false;
            }

            float healthCost = GetVitalSparkHealthCost(player);
            float currentHealth = player.GetHealth();
            if (healthCost > 0f && currentHealth - healthCost < 1f)
            {
                Center(player, IsSpanish()
                    ? "No tienes suficiente fuego vital para alimentar el horno."
                    : LNE_Localization.English("You do not have enough vital fire to feed the furnace."));
                return false;
            }

            // Se añade un único combustible por cada uso de Shift + E.
            try
            {
                // Ownership is claimed only when the object has no owner; RPC_AddFuel is then
                // invoked on the net view.
                if (!smelter.m_nview.HasOwner()) smelter.m_nview.ClaimOwnership();
                smelter.m_nview.InvokeRPC("RPC_AddFuel");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Muspelheim] No se pudo añadir combustible vital: " + ex.Message);
                return false;
            }

            if (healthCost > 0f)
            {
                SetHealthSafe(player, Mathf.Max(1f, currentHealth - healthCost));
            }

            Center(player, IsSpanish()
                ? "🔥 COMBUSTIBLE VITAL — +1 combustible (-" + healthCost.ToString("0.#") + " HP)"
                : LNE_Localization.English("🔥 VITAL FUEL — +1 fuel (-") + healthCost.ToString("0.#") + LNE_Localization.English(" HP)"));
            return true;
        }

        /// <summary>
        /// Fireplace counterpart of TryFeedFurnaceWithLife, with the same checks. Here the health
        /// is taken before the RPC call, and a failed call returns false without a message.
        /// </summary>
        private static bool TryVitalSpark(Fireplace fireplace, Player player)
        {
            if (fireplace == null || player == null)
            {
                return false;
            }

            if (fireplace.m_fuelItem == null || fireplace.m_maxFuel <= 0f || fireplace.m_nview == null || !fireplace.m_nview.IsValid() || fireplace.m_nview.GetZDO() == null)
            {
                Center(player, IsSpanish()
                    ? "Esta llama no acepta combustible."
                    : LNE_Localization.English("This flame does not use fuel."));
                return false;
            }

            float currentFuel = fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (currentFuel >= fireplace.m_maxFuel - 0.01f)
            {
                Center(player, IsSpanish()
                    ? "La llama ya está completamente alimentada."
                    : LNE_Localization.English("The flame is already fully fueled."));
                return false;
            }

            float healthCost = GetVitalSparkHealthCost(player);
            float currentHealth = player.GetHealth();
            if (healthCost > 0f && currentHealth - healthCost < 1f)
            {
                Center(player, IsSpanish()
                    ? "No tienes suficiente fuego vital."
                    : LNE_Localization.English("You do not have enough vital fire."));
                return false;
            }

            if (healthCost > 0f)
            {
                SetHealthSafe(player, Mathf.Max(1f, currentHealth - healthCost));
            }

            // Reproduce el AddFuel del juego sin consumir combustible del inventario.
            try
            {
                if (!fireplace.m_nview.HasOwner()) fireplace.m_nview.ClaimOwnership();
                fireplace.m_nview.InvokeRPC("RPC_AddFuel");
            }
            catch
            {
                return false;
            }

            Center(player, IsSpanish()
                ? "🔥 Chispa Vital — la llama revive."
                : LNE_Localization.English("🔥 Vital Spark — the flame lives again."));
            return true;
        }

        /// <summary>
        /// The cost is a percentage of max health, clamped between the minimum and maximum, with
        /// the maximum raised to the minimum if it is configured lower. Example: 150 max health ×
        /// 0.02 = 3 HP; 300 × 0.02 = 6, capped to 5; 40 × 0.02 = 0.8, raised to 1.
        /// </summary>
        private static float GetVitalSparkHealthCost(Player player)
        {
            float percent = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimVitalSparkHealthPercent, VitalSparkHealthPercent));
            float min = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimVitalSparkMinHealthCost, VitalSparkMinHealthCost));
            float max = Mathf.Max(min, ConfigValue(LNE_RaceServerConfig.MuspelheimVitalSparkMaxHealthCost, VitalSparkMaxHealthCost));
            return Mathf.Clamp(GetMaxHealthSafe(player) * percent, min, max);
        }

        /// <summary>
        /// Returns 0 for non-Muspelheim players. A remote player's tier comes from the value their
        /// own client published to the ZDO, clamped to 0..8. When that field is absent (−1), or the
        /// player is local, the tier is computed from this client's view of the player's credits.
        /// </summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null || !IsMuspelheim(player))
            {
                return 0;
            }

            // Para los jugadores remotos Muspelheim se lee la copia publicada en su ZDO.
            // Para el jugador local se calcula a partir de los créditos propios y de Venture.
            if (!ReferenceEquals(player, Player.m_localPlayer))
            {
                try
                {
                    if (player.m_nview != null && player.m_nview.IsValid())
                    {
                        ZDO zdo = player.m_nview.GetZDO();
                        if (zdo != null)
                        {
                            int mask = zdo.GetInt(BossTierZdoHash, -1);
                            if (mask >= 0) return Mathf.Clamp(mask, 0, 8);
                        }
                    }
                }
                catch
                {
                }
            }

            // Each earned boss sets its tier bit, and LNE_RaceProgression.TierFromMask turns the
            // set of bits into a single tier number.
            int tier = 0;
            foreach (BossProgressDef def in BossProgress)
            {
                if (HasProgress(player, def))
                {
                    tier |= LNE_RaceProgression.MaskBit(def.Tier);
                }
            }

            return LNE_RaceProgression.TierFromMask(tier);
        }

        /// <summary>
        /// A boss counts if any source has it: this system's own credit, the VV_PrivateKeys list,
        /// or, when world boss progress is enabled in config, the world global key of the same
        /// name.
        /// </summary>
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            return HasPersonalProgress(player, def.LneKey)
                || HasVenturePrivateKey(player, def.VentureKey)
                || (ConfigValue(LNE_RaceServerConfig.MuspelheimUseWorldBossProgress, false)
                    && HasWorldGlobalKey(def.VentureKey));
        }

        /// <summary>
        /// A credit counts when it is present, not blank, not "0" and not "false" in any case; the
        /// OnDeath patch writes "1".
        /// </summary>
        private static bool HasPersonalProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;

            return player.m_customData.TryGetValue(key, out string value)
                && !string.IsNullOrWhiteSpace(value)
                && value != "0"
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The frozenking key is decided by LNE_DeepNorthProgress.HasPrivateCredit alone. Every
        /// other key is matched against the comma-separated VV_PrivateKeys entry, after trimming
        /// and ignoring case.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3")
            {
                // Este tramo se resuelve con el crédito privado por personaje.
                return LNE_DeepNorthProgress.HasPrivateCredit(player);
            }

            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;

            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string raw) || string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                string[] keys = raw.Split(',');
                foreach (string privateKey in keys)
                {
                    if (string.Equals(privateKey?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Calls ZoneSystem.GetGlobalKey(string) through reflection; anything other than a true
        /// bool result, including a missing method or an exception, counts as not set.
        /// </summary>
        private static bool HasWorldGlobalKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || ZoneSystem.instance == null)
            {
                return false;
            }

            try
            {
                MethodInfo getGlobalKey = AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(string) });
                if (getGlobalKey == null) return false;

                object result = getGlobalKey.Invoke(ZoneSystem.instance, new object[] { key });
                return result is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a dead character to its boss entry by prefab name, ignoring case; for example, a
        /// gd_king death returns the tier 2 entry. Non-bosses return null.
        /// </summary>
        private static BossProgressDef FindBossProgress(Character character)
        {
            if (character == null) return null;

            string prefab = "";
            try { prefab = Utils.GetPrefabName(character.gameObject); }
            catch { prefab = CleanName(character.gameObject != null ? character.gameObject.name : ""); }

            foreach (BossProgressDef def in BossProgress)
            {
                if (def.BossPrefabs.Any(candidate => string.Equals(candidate, prefab, StringComparison.OrdinalIgnoreCase)))
                {
                    return def;
                }
            }

            return null;
        }

        /// <summary>
        /// Centre message for a newly earned tier. Tier 7, and any other number without a case,
        /// falls to the default branch and shows nothing.
        /// </summary>
        private static void ShowProgressMessage(Player player, int tier)
        {
            string es;
            string en;

            switch (tier)
            {
                case 1:
                    es = "🔥 CHISPA VITAL DESBLOQUEADA — Shift + E sobre llamas. Autoimolación ahora sacrifica 70% de tu vida máxima.";
                    en = LNE_Localization.English("🔥 VITAL SPARK UNLOCKED — Shift + E on flames. Auto-Immolation now sacrifices 70% of your maximum health.");
                    break;
                case 2:
                    es = "🔥 COMBUSTIBLE VITAL DESBLOQUEADO — Shift + E sobre hornos. Autoimolación sacrifica 60% y Horno Viviente alcanza +15%.";
                    en = LNE_Localization.English("🔥 VITAL FUEL UNLOCKED — Shift + E on furnaces. Auto-Immolation sacrifices 60% and Living Furnace reaches +15%.");
                    break;
                case 3:
                    es = "Dominio del fuego mejorado: Autoimolación sacrifica 50% de tu vida máxima.";
                    en = LNE_Localization.English("Fire mastery improved: Auto-Immolation sacrifices 50% of your maximum health.");
                    break;
                case 4:
                    es = "Dominio del fuego mejorado: Autoimolación sacrifica 40% de tu vida máxima.";
                    en = LNE_Localization.English("Fire mastery improved: Auto-Immolation sacrifices 40% of your maximum health.");
                    break;
                case 5:
                    es = "Señor de las Llamas: Autoimolación sacrifica 30% y Horno Viviente alcanza +20%.";
                    en = LNE_Localization.English("Lord of Flames: Auto-Immolation sacrifices 30% and Living Furnace reaches +20%.");
                    break;
                case 6:
                    es = "Dominio del fuego mejorado: Autoimolación solo sacrifica 15% de tu vida máxima.";
                    en = LNE_Localization.English("Fire mastery improved: Auto-Immolation now sacrifices only 15% of your maximum health.");
                    break;
                case 8:
                    es = "DOMINIO DE MUSPELHEIM: Autoimolación ya no te daña, Horno Viviente alcanza +25% y el Carbón concede +4% de fuego por carga.";
                    en = LNE_Localization.English("MUSPELHEIM MASTERY: Auto-Immolation no longer harms you, Living Furnace reaches +25%, and Coal grants +4% Fire per stack.");
                    break;
                default:
                    return;
            }

            Center(player, IsSpanish() ? es : en);
        }

        /// <summary>
        /// Attaches the network relay as soon as any Player object wakes, local or remote.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureNetworkRelay(__instance);
            }
        }

        /// <summary>
        /// Runs again on spawn. For the local player it also resets the cooldown, drops any pending
        /// blast and lockout, clears an expired coal buff, publishes state, and sets the HUD's
        /// visibility at once.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                EnsureNetworkRelay(__instance);

                if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;

                _autoImmolationReadyAt = 0f;
                ClearPendingAutoImmolation();
                ClearPostImmolationExhaustion(true);
                CleanupCoalBuff(__instance);
                SyncLocalState(__instance);
                UpdateAbilityHud(__instance, IsSystemEnabled() && IsMuspelheim(__instance));
            }
        }

        /// <summary>
        /// Runs with first priority among OnDestroy prefixes, only for the local player. It clears
        /// the static references to the player being destroyed and hides the HUD, without stopping
        /// the emote on a dying object.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerDestroyMuspelheimExhaustionPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return;
                }

                ClearPendingAutoImmolation();
                ClearPostImmolationExhaustion(false);
                HideAbilityHud();
            }
        }

        /// <summary>
        /// Per-frame driver, for the local player only. HUD visibility is updated before anything
        /// else, so the HUD hides on death or when the system is off.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return;
                }

                bool enabled = IsSystemEnabled() && IsMuspelheim(__instance);
                UpdateAbilityHud(__instance, enabled);

                // Death and a disabled system both cancel a pending blast and end the lockout.
                if (__instance.IsDead())
                {
                    ClearPendingAutoImmolation();
                    ClearPostImmolationExhaustion(true);
                    return;
                }

                if (!enabled)
                {
                    ClearPendingAutoImmolation();
                    ClearPostImmolationExhaustion(true);
                    return;
                }

                // The detonation check comes first; the lockout it starts is seen by
                // UpdatePostImmolationExhaustion on the same frame, which then skips the sync and
                // key handling below.
                HandlePendingAutoImmolation(__instance);
                if (UpdatePostImmolationExhaustion(__instance)) return;

                // Once per second: expire the coal buff, then publish tier and coal state to the
                // ZDO.
                if (Time.time >= _nextLocalStateSync)
                {
                    _nextLocalStateSync = Time.time + 1f;
                    CleanupCoalBuff(__instance);
                    SyncLocalState(__instance);
                }

                // No key is read while chat, the console, a menu or the inventory is open.
                if (GameplayInputBlocked()) return;
                if (_autoImmolationPending) return; // La tecla solo pone en carga hasta el instante exacto.

                // Because of the else-if, at most one ability fires per frame, and immolation wins
                // when both keys are pressed together.
                if (ShortcutPressed(LNE_RaceServerConfig.MuspelheimAutoImmolationKey, AutoImmolationKey))
                {
                    TryAutoImmolation(__instance);
                }
                else if (ShortcutPressed(LNE_RaceServerConfig.MuspelheimConsumeCoalKey, ConsumeCoalKey))
                {
                    TryConsumeCoal(__instance);
                }
            }
        }

        /// <summary>
        /// Patches every declared Player.SetControls overload found at runtime; Prepare skips the
        /// patch when there is none.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerSetControlsPostImmolationPatch
        {
            private static bool Prepare()
            {
                return AccessTools.GetDeclaredMethods(typeof(Player)).Any(method => method != null && string.Equals(method.Name, "SetControls", StringComparison.Ordinal));
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(Player))
                    .Where(method => method != null && string.Equals(method.Name, "SetControls", StringComparison.Ordinal))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// During the lockout, every Vector3 argument is replaced with zero and every bool
            /// argument with false before the original runs, which stops the local player's
            /// movement and every control passed as a bool.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, object[] __args)
            {
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)
                    || !IsPostImmolationExhausted(__instance) || __args == null)
                {
                    return;
                }

                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is Vector3)
                    {
                        __args[i] = Vector3.zero;
                    }
                    else if (__args[i] is bool)
                    {
                        __args[i] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Skips the original StartAttack and reports failure while the local player is in the
        /// lockout.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class HumanoidStartAttackPostImmolationPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                Player player = __instance as Player;
                if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !IsPostImmolationExhausted(player))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Returning false skips Jump only for the locked-out local player; everyone else jumps
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Jump")]
        private static class CharacterJumpPostImmolationPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                Player player = __instance as Player;
                return player == null || !ReferenceEquals(player, Player.m_localPlayer) || !IsPostImmolationExhausted(player);
            }
        }

        /// <summary>
        /// Multiplies the fire part of any hit whose attacker is a Muspelheim player with coal
        /// stacks, before the target processes it. Example: 4 stacks at 0.03 each give 1.12 × fire,
        /// while blunt and other damage types are untouched. For a remote attacker the stack count
        /// comes from their ZDO.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamageCoalBuffPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || hit.m_damage.m_fire <= 0f)
                {
                    return;
                }

                Player player = hit.GetAttacker() as Player;
                if (player == null || !IsMuspelheim(player))
                {
                    return;
                }

                int stacks = GetCoalStacks(player);
                if (stacks <= 0) return;
                int tier = GetBossTier(player);
                float bonus = Mathf.Max(0f, GetCoalBonusPerStack(tier) * stacks);
                hit.m_damage.m_fire *= 1f + bonus;
            }
        }

        /// <summary>
        /// Shortens the seconds per product only while UpdateSmelter runs: the prefix saves the
        /// original value in __state and divides it, and the postfix writes it back, so the field
        /// holds its normal value between updates. Example: 30 s with a 0.15 bonus gives 30 / 1.15
        /// ≈ 26.1 s.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static class SmelterUpdatePatch
        {
            private static void Prefix(Smelter __instance, out float __state)
            {
                // __state is set on every path, early returns included, so the postfix always
                // restores the value read here; 0 means there is nothing to restore.
                __state = __instance != null ? __instance.m_secPerProduct : 0f;

                if (__instance == null || __state <= 0f
                    || !IsSystemEnabled()
                    || !ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFurnaceEnabled, LivingFurnaceEnabled)
                    || !IsSupportedFurnace(__instance))
                {
                    return;
                }

                float bonus = GetNearbyFurnaceBonus(__instance);
                if (bonus <= 0f) return;

                // Forjado más rápido sin tocar inputs/outputs, fuel ni duración del carbón.
                __instance.m_secPerProduct = __state / (1f + bonus);
            }

            private static void Postfix(Smelter __instance, float __state)
            {
                if (__instance == null || __state <= 0f) return;
                __instance.m_secPerProduct = __state;
            }
        }

        // Shift + E en fundiciones alimenta su depósito sin exigir carbón en el inventario.
        // Solo para el Muspelheim local con el Anciano vencido; no interviene en otros jugadores.
        [HarmonyPatch]
        private static class SmelterVitalFuelPatch
        {
            private static bool Prepare()
            {
                return AccessTools.GetDeclaredMethods(typeof(Smelter)).Any(method => method != null && string.Equals(method.Name, "OnAddFuel", StringComparison.Ordinal));
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(Smelter))
                    .Where(method => method != null && string.Equals(method.Name, "OnAddFuel", StringComparison.Ordinal))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// Takes over OnAddFuel only when Shift or Alt is held and the argument is the local,
            /// living Muspelheim player; otherwise the original runs. Below tier 2 the action is
            /// blocked with a message. At tier 2 or higher, vital fuel replaces the normal add-fuel
            /// entirely, whether or not it succeeds.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Smelter __instance, object[] __args)
            {
                if (__instance == null || !IsVitalInteractionModifierHeld()) return true;

                Player player = FindPlayerArgument(__args);
                if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
                    || player.IsDead() || !IsSystemEnabled() || !IsMuspelheim(player)) return true;

                if (GetBossTier(player) < 2)
                {
                    Center(player, IsSpanish()
                        ? "🔥 Debes derrotar al Anciano para dominar el Combustible Vital."
                        : LNE_Localization.English("🔥 Defeat The Elder to master Vital Fuel."));
                    return false;
                }

                TryFeedFurnaceWithLife(__instance, player);
                return false;
            }
        }

        // Cabecera pasiva de hornos: visible también sin Shift mientras acepte Combustible Vital.
        [HarmonyPatch]
        private static class SmelterVitalFuelHoverPatch
        {
            private static bool Prepare()
            {
                return AccessTools.GetDeclaredMethods(typeof(Smelter)).Any(method => method != null && string.Equals(method.Name, "GetHoverText", StringComparison.Ordinal));
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(Smelter))
                    .Where(method => method != null && string.Equals(method.Name, "GetHoverText", StringComparison.Ordinal))
                    .Cast<MethodBase>();
            }

            /// <summary>
            /// Appends the vital-fuel hint for a qualifying local player at tier 2 or higher,
            /// unless the text already holds the Spanish or English label, so the line is never
            /// added twice.
            /// </summary>
            private static void Postfix(Smelter __instance, ref string __result)
            {
                if (__instance == null) return;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !IsSystemEnabled()
                    || !IsMuspelheim(player)
                    || GetBossTier(player) < 2
                    || __instance.m_fuelItem == null || __instance.m_maxFuel <= 0f)
                {
                    return;
                }

                float cost = GetVitalSparkHealthCost(player);
                string line = IsSpanish()
                    ? "[<color=#ff8a1f><b>Shift + E</b></color>] Combustible Vital (-" + cost.ToString("0.#") + " HP)"
                    : LNE_Localization.English("[<color=#ff8a1f><b>Shift + E</b></color>] Vital Fuel (-") + cost.ToString("0.#") + LNE_Localization.English(" HP)");

                if (string.IsNullOrWhiteSpace(__result)) __result = line;
                else if (__result.IndexOf("Combustible Vital", StringComparison.OrdinalIgnoreCase) < 0
                    && __result.IndexOf("Vital Fuel", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    __result = __result + "\n" + line;
                }
            }
        }

        /// <summary>
        /// Replaces a fireplace interaction that is an alt interaction, or made with Shift or Alt
        /// held, and is not a hold, when the local Muspelheim player has the system and vital spark
        /// enabled. Below tier 1 it blocks with a message; otherwise the result of TryVitalSpark
        /// becomes the interaction result, and the original never runs.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static class FireplaceInteractPatch
        {
            private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                if ((!alt && !IsVitalInteractionModifierHeld()) || hold
                    || __instance == null || !(user is Player player)
                    || !ReferenceEquals(player, Player.m_localPlayer)
                    || !IsSystemEnabled() || !ConfigValue(LNE_RaceServerConfig.MuspelheimVitalSparkEnabled, VitalSparkEnabled)
                    || !IsMuspelheim(player))
                {
                    return true;
                }

                if (GetBossTier(player) < 1)
                {
                    Center(player, IsSpanish()
                        ? "🔥 Debes derrotar a Eikthyr para dominar la Chispa Vital."
                        : LNE_Localization.English("🔥 Defeat Eikthyr to master Vital Spark."));
                    __result = false;
                    return false;
                }

                __result = TryVitalSpark(__instance, player);
                return false;
            }
        }

        /// <summary>
        /// Adds the vital-spark hint with the current health cost, only for fuelled fireplaces with
        /// a valid ZDO and only for a local player at tier 1 or higher.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static class FireplaceHoverPatch
        {
            private static void Postfix(Fireplace __instance, ref string __result)
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || player == null || !IsSystemEnabled()
                    || !ConfigValue(LNE_RaceServerConfig.MuspelheimVitalSparkEnabled, VitalSparkEnabled)
                    || !IsMuspelheim(player) || GetBossTier(player) < 1)
                {
                    return;
                }

                if (__instance.m_fuelItem == null || __instance.m_maxFuel <= 0f || __instance.m_nview == null ||
                    !__instance.m_nview.IsValid() || __instance.m_nview.GetZDO() == null)
                {
                    return;
                }

                float cost = GetVitalSparkHealthCost(player);
                __result += IsSpanish()
                    ? "\n[<color=#ff8a1f><b>Shift + E</b></color>] Chispa Vital (-" + cost.ToString("0.#") + " HP)"
                    : LNE_Localization.English("\n[<color=#ff8a1f><b>Shift + E</b></color>] Vital Spark (-") + cost.ToString("0.#") + LNE_Localization.English(" HP)");
            }
        }

        /// <summary>
        /// Runs with last priority. The local player's own death wipes the coal buff. Any other
        /// death near a living local Muspelheim that matches a boss prefab grants that boss's
        /// credit once, then publishes state and shows the unlock message.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterDeathProgressionPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (__instance == null) return;

                Player local = Player.m_localPlayer;
                if (local == null || local.IsDead()) return;

                if (ReferenceEquals(__instance, local))
                {
                    SetCoalState(local, 0, 0d);
                    return;
                }

                if (!IsMuspelheim(local)) return;

                BossProgressDef def = FindBossProgress(__instance);
                if (def == null) return;

                // Distance is measured between the two transforms against the configured range,
                // 100 m by default; kills farther away grant nothing.
                float range = Mathf.Max(0f, ConfigValue(LNE_RaceServerConfig.MuspelheimBossCreditRange, BossCreditRange));
                if (Vector3.Distance(local.transform.position, __instance.transform.position) > range)
                {
                    return;
                }

                // An existing credit returns early, so the unlock message is not shown a second
                // time.
                if (HasPersonalProgress(local, def.LneKey))
                {
                    return;
                }

                if (local.m_customData == null)
                {
                    local.m_customData = new Dictionary<string, string>();
                }

                local.m_customData[def.LneKey] = "1";
                SyncLocalState(local);
                ShowProgressMessage(local, def.Tier);
            }
        }

        /// <summary>
        /// Adds the relay component once per Player object and initializes it on every call, which
        /// happens from both Awake and OnSpawned.
        /// </summary>
        private static void EnsureNetworkRelay(Player player)
        {
            if (player == null) return;

            LNE_MuspelheimLivingFireNetworkRelay relay = player.GetComponent<LNE_MuspelheimLivingFireNetworkRelay>();
            if (relay == null)
            {
                relay = player.gameObject.AddComponent<LNE_MuspelheimLivingFireNetworkRelay>();
            }

            relay.Initialize(player);
        }

        /// <summary>
        /// Sends the blast point to other clients in two ways: as ZDO fields, and through the
        /// relay's broadcast when the relay exists.
        /// </summary>
        private static void BroadcastExplosion(Player player, Vector3 point)
        {
            if (player == null) return;

            // El estado se publica en el ZDO por si el RPC se pierde; el relay además
            // difunde el estallido a los demás clientes.
            PublishExplosionState(player, point);
            LNE_MuspelheimLivingFireNetworkRelay relay = player.GetComponent<LNE_MuspelheimLivingFireNetworkRelay>();
            relay?.BroadcastExplosion(point);
        }

        /// <summary>
        /// Increments the nonce so each blast changes the ZDO, even at the same point; an overflow
        /// to zero or below restarts at 1, leaving 0 to mean no blast. The coordinates are written
        /// before the nonce.
        /// </summary>
        private static void PublishExplosionState(Player player, Vector3 point)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) return;

            try
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo == null) return;

                int nonce = zdo.GetInt(ExplosionVisualNonceZdoHash, 0) + 1;
                if (nonce <= 0) nonce = 1;

                zdo.Set(ExplosionVisualXZdoHash, point.x);
                zdo.Set(ExplosionVisualYZdoHash, point.y);
                zdo.Set(ExplosionVisualZZdoHash, point.z);
                zdo.Set(ExplosionVisualNonceZdoHash, nonce);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the published blast point, returning true only when a nonce above 0 has been
        /// written; on failure every output is reset to zero.
        /// </summary>
        internal static bool TryReadExplosionState(Player player, out int nonce, out Vector3 point)
        {
            nonce = 0;
            point = Vector3.zero;
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) return false;

            try
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo == null) return false;

                nonce = zdo.GetInt(ExplosionVisualNonceZdoHash, 0);
                point = new Vector3(
                    zdo.GetFloat(ExplosionVisualXZdoHash, 0f),
                    zdo.GetFloat(ExplosionVisualYZdoHash, 0f),
                    zdo.GetFloat(ExplosionVisualZZdoHash, 0f));
                return nonce > 0;
            }
            catch
            {
                nonce = 0;
                point = Vector3.zero;
                return false;
            }
        }

        internal static string GetExplosionRpcName()
        {
            return ExplosionRpc;
        }

        /// <summary>
        /// Packs the point as three round-trip floats separated by '|', the format
        /// TryDeserializePoint expects.
        /// </summary>
        internal static string SerializePoint(Vector3 point)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            return point.x.ToString("R", invariant) + "|"
                + point.y.ToString("R", invariant) + "|"
                + point.z.ToString("R", invariant);
        }

        /// <summary>
        /// Accepts exactly three '|'-separated floats in the invariant culture; anything else
        /// leaves point at zero and returns false.
        /// </summary>
        internal static bool TryDeserializePoint(string payload, out Vector3 point)
        {
            point = Vector3.zero;
            if (string.IsNullOrWhiteSpace(payload)) return false;

            string[] parts = payload.Split('|');
            if (parts.Length != 3) return false;

            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0], NumberStyles.Float, invariant, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, invariant, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, invariant, out float z))
            {
                return false;
            }

            point = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Plays only the visuals for another player's blast; no damage is applied here.
        /// </summary>
        internal static void SpawnRemoteExplosion(Vector3 point)
        {
            SpawnBlobLavaExplosionVisual(point);
        }

        /// <summary>
        /// Publishes the local player's boss tier, coal stacks and coal expiry to their ZDO, so
        /// other clients read the same values through GetBossTier and the coal getters. Called on
        /// spawn, once a second from Update, and after a boss credit.
        /// </summary>
        private static void SyncLocalState(Player player)
        {
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)) return;
            if (player.m_nview == null || !player.m_nview.IsValid()) return;

            try
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo == null) return;

                zdo.Set(BossTierZdoHash, GetBossTierLocal(player));
                zdo.Set(CoalStacksZdoHash, GetCoalStacksLocal(player));
                double expires = GetCoalExpiryLocal(player);
                zdo.Set(CoalExpiresZdoHash, expires > 0d ? expires.ToString("R", CultureInfo.InvariantCulture) : "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Computes the tier from credits without the IsMuspelheim and remote-player checks of
        /// GetBossTier; SyncLocalState publishes this value.
        /// </summary>
        private static int GetBossTierLocal(Player player)
        {
            int tier = 0;
            foreach (BossProgressDef def in BossProgress)
            {
                if (HasProgress(player, def)) tier |= LNE_RaceProgression.MaskBit(def.Tier);
            }
            return LNE_RaceProgression.TierFromMask(tier);
        }

        /// <summary>
        /// Reads the raw stored value from m_customData without checking expiry; the once-a-second
        /// cleanup runs before SyncLocalState, so an expired buff is removed before it is
        /// published.
        /// </summary>
        private static int GetCoalStacksLocal(Player player)
        {
            if (player?.m_customData == null) return 0;
            try
            {
                if (player.m_customData.TryGetValue(CoalStacksCustomKey, out string raw) && int.TryParse(raw, out int parsed))
                {
                    return Mathf.Max(0, parsed);
                }
            }
            catch
            {
            }
            return 0;
        }

        private static double GetCoalExpiryLocal(Player player)
        {
            if (player?.m_customData == null) return 0d;
            try
            {
                if (player.m_customData.TryGetValue(CoalExpiresCustomKey, out string raw)
                    && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }
            return 0d;
        }
        /// <summary>
        /// A player counts as Muspelheim if any of three checks succeeds: an active status effect
        /// that is the registered race effect or carries its name, the race item equipped in
        /// LNE_RacialEquipment, or the race prefab name stored in the ZDO. Each check has its own
        /// try block, so an exception in one still lets the next run.
        /// </summary>
        internal static bool IsMuspelheim(Player player)
        {
            if (player == null) return false;

            try
            {
                if (player.GetSEMan() != null)
                {
                    foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
                    {
                        if (status == null) continue;

                        if (status == EffectRegister.muspelheimRaceEffect)
                        {
                            return true;
                        }

                        if (string.Equals(status.name, RaceEffect, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // El objeto racial equipado identifica la raza aunque el efecto de estado todavía no exista.
            try
            {
                LNE_RacialEquipment settingsEquipment = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData settingsRace = settingsEquipment != null ? settingsEquipment.CurrentRaceItem : null;
                if (settingsRace?.m_dropPrefab != null && SameName(settingsRace.m_dropPrefab.name, RacePrefab))
                {
                    return true;
                }
            }
            catch
            {
            }

            // Compatibilidad para sincronización de jugadores remotos ya existentes.
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string racePrefab = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (SameName(racePrefab, RacePrefab))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Non-player targets can always be damaged; another player only when both have PvP on, and
        /// an exception counts as not allowed.
        /// </summary>
        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null || attacker == target)
            {
                return false;
            }

            Player targetPlayer = target as Player;
            if (targetPlayer == null)
            {
                return true;
            }

            // PvP queda limitado a los casos en los que ambos jugadores lo tienen activado.
            try
            {
                return attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each UI check has its own try block, so one check that throws does not skip the others.
        /// </summary>
        private static bool GameplayInputBlocked()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (Console.IsVisible() || Menu.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Master switch; on by default when the config entry is null.
        /// </summary>
        private static bool IsSystemEnabled()
        {
            return ConfigValue(LNE_RaceServerConfig.MuspelheimLivingFireEnabled, true);
        }

        /// <summary>
        /// Shows the panel only for the living local Muspelheim when the HUD option is on, and
        /// hides it otherwise. Visibility is set every frame, but the texts refresh at most every
        /// 0.2 s of unscaled time.
        /// </summary>
        private static void UpdateAbilityHud(Player player, bool hasLivingFire)
        {
            bool show = player != null
                && ReferenceEquals(player, Player.m_localPlayer)
                && !player.IsDead()
                && hasLivingFire
                && ConfigValue(LNE_RaceServerConfig.MuspelheimAbilityHudEnabled, true);

            if (!show)
            {
                HideAbilityHud();
                return;
            }

            EnsureAbilityHud();
            if (_abilityHudRoot == null) return;

            if (!_abilityHudRoot.activeSelf) _abilityHudRoot.SetActive(true);
            if (Time.unscaledTime < _nextAbilityHudRefresh) return;
            _nextAbilityHudRefresh = Time.unscaledTime + 0.2f;

            int tier = GetBossTier(player);
            int stacks = GetCoalStacks(player);
            int maxStacks = Mathf.Max(1, ConfigValue(LNE_RaceServerConfig.MuspelheimCoalMaxStacks, CoalMaxStacks));

            SetText(_autoImmolationKeyText, GetShortcutLabel(LNE_RaceServerConfig.MuspelheimAutoImmolationKey, AutoImmolationKey));
            SetText(_internalCombustionKeyText, GetShortcutLabel(LNE_RaceServerConfig.MuspelheimConsumeCoalKey, ConsumeCoalKey));

            int cooldownRemaining = Mathf.Max(0, Mathf.CeilToInt(_autoImmolationReadyAt - Time.time));
            // During cooldown the state shows the seconds left; when ready it shows the health
            // cost as a percentage, for example 40% for a fraction of 0.4.
            SetText(_autoImmolationStateText, cooldownRemaining > 0
                ? cooldownRemaining.ToString(CultureInfo.InvariantCulture) + "s"
                : Mathf.RoundToInt(GetSelfCostFractionForTier(tier) * BossCreditRange).ToString(CultureInfo.InvariantCulture) + "%");
            SetText(_internalCombustionStateText, "x" + stacks + "/" + maxStacks);

            SetHudIconEnabled(_autoImmolationHudIcon, true);
            // The coal icon fades to 28% opacity when the coal buff is disabled in config.
            SetHudIconEnabled(_internalCombustionHudIcon, ConfigValue(LNE_RaceServerConfig.MuspelheimCoalBuffEnabled, CoalBuffEnabled));
        }

        /// <summary>
        /// Builds the panel once under the game HUD and leaves it inactive; while Hud.instance is
        /// null nothing is built, and the next call tries again.
        /// </summary>
        private static void EnsureAbilityHud()
        {
            if (_abilityHudRoot != null || Hud.instance == null) return;

            _abilityHudRoot = new GameObject("LNE_MuspelheimLivingFireHUD");
            _abilityHudRoot.transform.SetParent(Hud.instance.transform, false);

            RectTransform root = _abilityHudRoot.AddComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;

            // Panel de habilidades anclado a la esquina inferior izquierda del HUD.
            const float hudWidth = 106f;
            const float hudHeight = 52f;
            const float left = 135f;
            const float bottom = 88f;
            // Two 52 px cells at x = 0 and x = 54 fill the 106 px width.
            root.sizeDelta = new Vector2(hudWidth, hudHeight);
            root.anchoredPosition = new Vector2(left, bottom);

            CreateAbilityHudCell(
                _abilityHudRoot.transform,
                0,
                AutoImmolationIconFileName,
                out _autoImmolationHudIcon,
                out _autoImmolationKeyText,
                out _autoImmolationStateText,
                GetShortcutLabel(LNE_RaceServerConfig.MuspelheimAutoImmolationKey, AutoImmolationKey));

            CreateAbilityHudCell(
                _abilityHudRoot.transform,
                1,
                InternalCombustionIconFileName,
                out _internalCombustionHudIcon,
                out _internalCombustionKeyText,
                out _internalCombustionStateText,
                GetShortcutLabel(LNE_RaceServerConfig.MuspelheimConsumeCoalKey, ConsumeCoalKey));

            _abilityHudRoot.SetActive(false);
        }

        /// <summary>
        /// Builds one ability cell: an icon, a dark strip across the top 31% holding the state text
        /// and, when a key label is given, a badge in the lower right holding the key. keyText is
        /// null when the label is blank, which SetText handles.
        /// </summary>
        private static void CreateAbilityHudCell(
            Transform parent,
            int index,
            string iconFile,
            out Image icon,
            out Text keyText,
            out Text stateText,
            string keyLabel)
        {
            GameObject cell = new GameObject("Ability" + index);
            cell.transform.SetParent(parent, false);

            RectTransform cellRect = cell.AddComponent<RectTransform>();
            cellRect.anchorMin = Vector2.zero;
            cellRect.anchorMax = Vector2.zero;
            cellRect.pivot = Vector2.zero;
            cellRect.sizeDelta = new Vector2(52f, 52f);
            cellRect.anchoredPosition = new Vector2(index * 54f, 0f);

            icon = cell.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFile);
            // Without a loaded sprite the cell shows a translucent orange square instead.
            icon.color = icon.sprite != null ? Color.white : new Color(1f, 0.34f, 0.08f, 0.75f);

            GameObject state = new GameObject("State");
            state.transform.SetParent(cell.transform, false);
            RectTransform stateRect = state.AddComponent<RectTransform>();
            stateRect.anchorMin = new Vector2(0f, 0.69f);
            stateRect.anchorMax = Vector2.one;
            stateRect.offsetMin = Vector2.zero;
            stateRect.offsetMax = Vector2.zero;

            Image stateBg = state.AddComponent<Image>();
            stateBg.raycastTarget = false;
            stateBg.color = new Color(0f, 0f, 0f, 0.57f);

            GameObject stateTextObject = CreateStretchedHudObject(state.transform, "Label");
            stateText = stateTextObject.AddComponent<Text>();
            ConfigureHudText(stateText, 10);

            keyText = null;
            if (string.IsNullOrWhiteSpace(keyLabel)) return;

            GameObject badge = new GameObject("KeyBadge");
            badge.transform.SetParent(cell.transform, false);
            RectTransform badgeRect = badge.AddComponent<RectTransform>();
            badgeRect.anchorMin = new Vector2(0.55f, 0f);
            badgeRect.anchorMax = new Vector2(1f, 0.38f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;

            Image keyBg = badge.AddComponent<Image>();
            keyBg.raycastTarget = false;
            keyBg.color = new Color(0f, 0f, 0f, 0.68f);

            GameObject keyTextObject = CreateStretchedHudObject(badge.transform, "Key");
            keyText = keyTextObject.AddComponent<Text>();
            ConfigureHudText(keyText, 11);
            keyText.text = keyLabel;
        }

        /// <summary>
        /// Bold, centred, white text in the built-in Arial font that does not take raycasts, with a
        /// dark outline so it stays readable over the game view.
        /// </summary>
        private static void ConfigureHudText(Text text, int size)
        {
            text.raycastTarget = false;
            text.alignment = TextAnchor.MiddleCenter;
            text.font = UnityEngine.Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = Color.white;

            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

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
            if (_abilityHudRoot != null && _abilityHudRoot.activeSelf)
            {
                _abilityHudRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Changes only the alpha, keeping the icon's colour, including the orange fallback tint.
        /// </summary>
        private static void SetHudIconEnabled(Image image, bool enabled)
        {
            if (image == null) return;

            Color color = image.color;
            color.a = enabled ? 1f : 0.28f;
            image.color = color;
        }

        /// <summary>
        /// Skips the assignment when the text is unchanged, so the UI text is not rebuilt on every
        /// refresh.
        /// </summary>
        private static void SetText(Text text, string value)
        {
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Uses the configured shortcut when the entry exists, otherwise the fallback key; either
        /// way it is true on the frame of the press.
        /// </summary>
        private static bool ShortcutPressed(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            return entry != null ? entry.Value.IsDown() : Input.GetKeyDown(fallback);
        }

        /// <summary>
        /// Builds a label from the main key: KeyCode.None shows "-", and number-row keys drop the
        /// "Alpha" prefix, so Alpha1 shows as "1".
        /// </summary>
        private static string GetShortcutLabel(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            KeyCode code = entry != null ? entry.Value.MainKey : fallback;
            if (code == KeyCode.None) return "-";

            string label = code.ToString();
            return label.StartsWith("Alpha", StringComparison.Ordinal) ? label.Substring(5) : label;
        }

        /// <summary>
        /// Reads a config entry, or returns the fallback when the entry is null.
        /// </summary>
        private static T ConfigValue<T>(ConfigEntry<T> entry, T fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        /// <summary>
        /// Sums stack sizes across coal items and stops as soon as the amount is reached. With a
        /// null player it returns true only for a non-positive amount.
        /// </summary>
        private static bool HasCoal(Player player, int amount)
        {
            if (player == null || amount <= 0) return amount <= 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;

            int found = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!IsCoal(item)) continue;
                found += Mathf.Max(0, item.m_stack);
                if (found >= amount) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes coal from stacks in inventory order, shrinking a stack or removing it once it is
        /// used up. The item list is copied first because RemoveItem changes the inventory during
        /// the loop. Example: taking 1 from a stack of 3 leaves 2; taking 1 from a stack of 1
        /// removes the item.
        /// </summary>
        private static bool ConsumeCoal(Player player, int amount)
        {
            if (player == null || amount <= 0) return amount <= 0;
            Inventory inventory = player.GetInventory();
            if (inventory == null || !HasCoal(player, amount)) return false;

            int remaining = amount;
            List<ItemDrop.ItemData> items = inventory.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in items)
            {
                if (remaining <= 0) break;
                if (!IsCoal(item)) continue;

                int take = Mathf.Min(remaining, Mathf.Max(0, item.m_stack));
                if (take <= 0) continue;

                if (item.m_stack > take)
                {
                    item.m_stack -= take;
                }
                else
                {
                    inventory.RemoveItem(item);
                }

                remaining -= take;
            }

            // Changed is called once, after all the edits.
            inventory.Changed();
            return remaining <= 0;
        }

        /// <summary>
        /// Coal is recognised by its drop prefab name, ignoring "(Clone)", or by its shared item
        /// name token.
        /// </summary>
        private static bool IsCoal(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (item.m_dropPrefab != null && SameName(item.m_dropPrefab.name, CoalPrefab)) return true;
                if (item.m_shared != null && string.Equals(item.m_shared.m_name, "$item_coal", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Never below 1, so the health-cost products are never based on zero or negative max
        /// health.
        /// </summary>
        private static float GetMaxHealthSafe(Player player)
        {
            if (player == null) return 1f;

            try
            {
                return Mathf.Max(1f, player.GetMaxHealth());
            }
            catch
            {
                return Mathf.Max(1f, player.GetHealth());
            }
        }

        /// <summary>
        /// Looked up once when the class loads; either one may be null, and SetHealthSafe checks
        /// both.
        /// </summary>
        private static readonly MethodInfo SetHealthMethod = AccessTools.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
        private static readonly FieldInfo CharacterHealthField = AccessTools.Field(typeof(Character), "m_health");

        /// <summary>
        /// Sets health to at least 1, first through Character.SetHealth. Only if that method is
        /// missing, throws, or leaves health more than 0.05 away from the target does it write
        /// m_health directly.
        /// </summary>
        private static void SetHealthSafe(Player player, float health)
        {
            if (player == null) return;

            health = Mathf.Max(1f, health);
            try
            {
                // Se usa primero el camino de vida del juego; el campo directo queda como respaldo.
                if (SetHealthMethod != null)
                {
                    SetHealthMethod.Invoke(player, new object[] { health });
                    if (Mathf.Abs(player.GetHealth() - health) <= 0.05f) return;
                }
            }
            catch
            {
            }

            if (CharacterHealthField != null)
            {
                try { CharacterHealthField.SetValue(player, health); }
                catch { }
            }
        }

        /// <summary>
        /// Centre-screen message; blank text and exceptions are ignored.
        /// </summary>
        private static void Center(Player player, string message)
        {
            if (player == null || string.IsNullOrWhiteSpace(message)) return;

            try
            {
                player.Message(MessageHud.MessageType.Center, message, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wall-clock Unix time with millisecond precision; unlike Time.time it does not restart
        /// with the game, so an expiry stored in m_customData stays comparable.
        /// </summary>
        private static double CurrentUnixSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        }

        /// <summary>
        /// Trims and removes a trailing "(Clone)" so clones match their prefab: "Coal(Clone) "
        /// becomes "Coal". Null or blank input gives an empty string.
        /// </summary>
        private static string CleanName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            string clean = value.Trim();
            if (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(0, clean.Length - "(Clone)".Length).Trim();
            }
            return clean;
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(CleanName(a), CleanName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Spanish when the selected language name starts with "Spanish" or "es", ignoring case;
        /// any other language, or no localization instance, gives English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string language = Localization.instance.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language)
                    && (language.StartsWith("Spanish", StringComparison.OrdinalIgnoreCase)
                        || language.StartsWith("es", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }
}
