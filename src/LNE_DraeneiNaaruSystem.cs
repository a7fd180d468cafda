/*
 * Runs the Light resource and holy abilities of the local player whose race prefab is the Draenei
 * prefab, driven each frame from a Harmony postfix on Player.Update. UpdateLocal reads the
 * blessing tier from boss-defeat flags, refills Light, ticks the heal-over-time, reads the V, H
 * and E keys and publishes guard slots to the player's ZDO. On other clients a prefix on
 * Character.ApplyDamage reads those ZDO values when a lethal non-player hit lands: it picks a
 * guardian, holds the victim at 1 health, and the guardian holds the revive key to send a revive
 * back. Every visible effect is mirrored as a semicolon-separated payload sent through the relay
 * component and decoded in Receive. Session state is static and is reset by the OnDestroy patch,
 * while lockout, intervention cooldown and fragile soul are kept in player custom data as absolute
 * network-time seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// Draenei: Bendición de la Luz (magia sagrada). Los jefes personales derrotados suben el nivel
    /// de la bendición (0..8). V: Don de la Luz, Oración de sanación o Resurrección en masa; H:
    /// Consagración o Juicio de la Luz; E: Intervención de la Luz, que sostiene a un aliado ante un
    /// golpe mortal para que el Draenei lo reviva. Pasivas: daño extra a no-muertos, presencia
    /// heroica y Mártir de la Luz.
    /// </summary>
    internal static class LNE_DraeneiNaaruSystem
    {
        /// <summary>
        /// Compared case-insensitively with CurrentRacePrefab, which strips a trailing "(Clone)"
        /// first, so both a spawned instance name and a plain prefab name match.
        /// </summary>
        internal const string RacePrefab = "LNE_Draenei";
        internal const string RpcFx = "LNE_Draenei_Fx_V1";
        internal const string CompendiumLabel = "Bendición de la Luz / Light blessing";

        /// <summary>
        /// Shared palette from LNE_GlyphVfx; Gold tints heal pulses and the generated status-effect
        /// and HUD icons.
        /// </summary>
        internal static readonly Color Gold = LNE_GlyphVfx.NaaruGold;
        internal static readonly Color Violet = LNE_GlyphVfx.NaaruViolet;
        internal static readonly Color Crystal = LNE_GlyphVfx.NaaruCrystal;
        internal static readonly Color Holy = LNE_GlyphVfx.NaaruHoly;
        /// <summary>
        /// Background and rim colours handed to LNE_GlyphVfx.IconSprite whenever an embedded PNG
        /// icon cannot be loaded.
        /// </summary>
        private static readonly Color IconBack = new Color(0.07f, 0.05f, 0.13f, 0.94f);
        private static readonly Color IconRim = new Color(0.85f, 0.7f, 0.4f, 1f);
        /// <summary>
        /// Capacity of the Light pool. The same 100 also turns fractions into percentages in Pct
        /// and in the cast bar, and is used as the pixels-per-unit of the Light fill sprite.
        /// </summary>
        private const float LightMax = 100f;
        /// <summary>
        /// Seconds a key must stay down before a press counts as a hold. It applies to both V
        /// (prayer or mass revive) and H (judgment).
        /// </summary>
        private const float HoldThreshold = 0.3f;
        /// <summary>
        /// Radius in metres for counting nearby living players who add Light regeneration; it is
        /// compared against squared distances.
        /// </summary>
        private const float AllyLightRange = 15f;
        /// <summary>
        /// Custom-data keys that hold absolute times from Now() in seconds. A missing or unparsable
        /// value reads as 0, so the matching "remaining" helper returns 0.
        /// </summary>
        private const string LockoutKey = "LNE_DraeneiLockoutUntil";
        private const string InterventionKey = "LNE_DraeneiInterventionReadyAt";
        private const string FragileKey = "LNE_DraeneiFragileUntil";

        // Tablas de progresión por nivel de bendición 0..8 (config puede sobreescribirlas).
        internal static readonly float[] DefGiftHeal = { 0.2f, 0.21f, 0.22f, 0.24f, 0.26f, 0.28f, 0.30f, 0.32f, 0.35f };
        /// <summary>
        /// Gift cooldown in seconds. For example, tier 4 gives 24 s between casts.
        /// </summary>
        internal static readonly float[] DefGiftCooldown = { 30f, 29f, 28f, 26f, 24f, 22f, 20f, 19f, 18f };
        internal static readonly float[] DefPrayerHeal = { 0.15f, 0.15f, 0.15f, 0.15f, 0.17f, 0.19f, 0.21f, 0.23f, 0.25f };
        internal static readonly float[] DefPrayerRadius = { 8f, 8f, 8f, 8f, 9f, 10f, 10f, 11f, 12f };
        /// <summary>
        /// Prayer cooldown in seconds; it starts only when the channel completes.
        /// </summary>
        internal static readonly float[] DefPrayerCooldown = { 45f, 45f, 45f, 45f, 42f, 38f, 35f, 32f, 30f };
        /// <summary>
        /// Consecration radius in metres and, on the next two tables, duration and cooldown in
        /// seconds.
        /// </summary>
        internal static readonly float[] DefConsRadius = { 3f, 3f, 3.2f, 3.4f, 3.6f, 3.8f, 4f, 4.5f, 5f };
        internal static readonly float[] DefConsDuration = { 8f, 8f, 8.5f, 9f, 9.5f, 10f, 10.5f, 11f, 12f };
        internal static readonly float[] DefConsCooldown = { 25f, 25f, 24f, 23f, 22f, 21f, 20f, 19f, 18f };
        /// <summary>
        /// Allies one intervention window can hold. They are stored as floats and rounded by
        /// ReviveAllies, so a configured 1.5 becomes 2.
        /// </summary>
        internal static readonly float[] DefReviveAllies = { 1f, 1f, 1f, 1f, 1f, 2f, 2f, 4f, 6f };
        /// <summary>
        /// Intervention cooldown in minutes; it is converted to seconds with ×60 when written to
        /// custom data.
        /// </summary>
        internal static readonly float[] DefReviveCooldown = { 30f, 30f, 30f, 30f, 30f, 25f, 20f, 16f, 12f };
        /// <summary>
        /// Minutes during which the other Light abilities stay exhausted after the first revive of
        /// a window.
        /// </summary>
        internal static readonly float[] DefReviveLockout = { 10f, 10f, 10f, 10f, 10f, 8f, 7f, 5f, 4f };
        /// <summary>
        /// Fraction of maximum health a revived ally returns with. At tier 8 a 300-health ally
        /// returns at 75.
        /// </summary>
        internal static readonly float[] DefReviveHealth = { 0.10f, 0.10f, 0.10f, 0.10f, 0.10f, 0.15f, 0.18f, 0.22f, 0.25f };
        /// <summary>
        /// Seconds a victim stays suspended. The guardian publishes this value as GuardTime, and
        /// the victim clamps it to 3..60.
        /// </summary>
        internal static readonly float[] DefSuspendTime = { 10f, 10f, 10f, 10f, 10f, 12f, 12f, 14f, 15f };

        /// <summary>
        /// Index i maps to mask bit i+1 and pairs with VentureKeys[i]. The personal custom-data key
        /// is "LNE_Draenei_" plus the token. Guide's boss and effect arrays and BossName follow the
        /// same order, so reordering here shifts all of them.
        /// </summary>
        private static readonly string[] BossTokens =
        {
            "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth"
        };
        /// <summary>
        /// Matched case-insensitively against a comma-separated list stored under "VV_PrivateKeys".
        /// The last entry is not looked up there; HasVenture sends it to LNE_DeepNorthProgress
        /// instead.
        /// </summary>
        private static readonly string[] VentureKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        };
        /// <summary>
        /// Clip names tried by LNE_RaceOneShotAnimation.FindClip for the cast gesture. Both the "@"
        /// and "_" spellings of the same humanoid clip are listed.
        /// </summary>
        private static readonly string[] CastClipNames =
        {
            "LNE_Draenei_NaaruCast", "LNE_HighElf_ArcaneRelease",
            "HumanM@MagicAttackDirect1H01_L", "HumanM_MagicAttackDirect1H01_L"
        };

        /// <summary>
        /// Substrings matched case-insensitively against a creature's object name, as an extra test
        /// besides the Undead faction.
        /// </summary>
        private static readonly string[] UndeadTokens =
        {
            "Draugr", "Skeleton", "Ghost", "Wraith", "Bonemass", "Charred", "Bonemaw", "Valkyrie"
        };
        /// <summary>
        /// Status effects removed by Cleanse, used by Prayer, Consecration and CleanseCharacter
        /// once Purify is unlocked.
        /// </summary>
        private static readonly int[] CleanseHashes =
        {
            SEMan.s_statusEffectPoison, SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectTared, SEMan.s_statusEffectSmoked, SEMan.s_statusEffectSpirit,
            SEMan.s_statusEffectLightning
        };

        /// <summary>
        /// ZDO keys hashed with GetStableHashCode. Every client computes the same hashes, so
        /// writers (Publish, SetSuspendedZdo) and readers (FindGuardian, ReservedGuardSlots,
        /// UpdatePresence) must keep these strings identical.
        /// </summary>
        private static readonly int GuardHash = "LNE_DraeneiGuard".GetStableHashCode();
        private static readonly int GuardTimeHash = "LNE_DraeneiGuardTime".GetStableHashCode();
        private static readonly int PresenceHash = "LNE_DraeneiPresence".GetStableHashCode();
        private static readonly int SuspendedHash = "LNE_DraeneiSuspended".GetStableHashCode();
        /// <summary>
        /// Holds the id of the guardian chosen by a suspended player, or 0. ReservedGuardSlots uses
        /// it so a player already held by another guardian does not reserve a slot here.
        /// </summary>
        private static readonly int SuspensionGuardianHash = "LNE_DraeneiSuspensionGuardianV1".GetStableHashCode();
        /// <summary>
        /// The party and guild keys hold the guardian's sorted "|id|id|" member lists. The two slot
        /// keys hold the capacity left for guild members and for everyone else after reservations.
        /// </summary>
        private static readonly int GuardPartyHash = "LNE_DraeneiGuardPartyV1".GetStableHashCode();
        private static readonly int GuardGuildHash = "LNE_DraeneiGuardGuildV1".GetStableHashCode();
        private static readonly int GuardGuildSlotsHash = "LNE_DraeneiGuardGuildSlotsV1".GetStableHashCode();
        private static readonly int GuardPublicHash = "LNE_DraeneiGuardPublicV1".GetStableHashCode();
        /// <summary>
        /// The fragile-soul end time as ceiling network seconds, published so other guardians stop
        /// reserving slots for allies who cannot be held again.
        /// </summary>
        private static readonly int FragileUntilHash = "LNE_DraeneiFragileUntilV1".GetStableHashCode();

        // Estado local (por sesión). Los cooldowns arrancan listos al entrar al mundo.
        private static float _light = 50f;

        /// <summary>
        /// Ready times compare against local Time.time, not network time. Zero means ready, so
        /// every cooldown starts ready when entering the world.
        /// </summary>
        private static float _giftReadyAt;
        private static float _prayerReadyAt;
        private static float _consReadyAt;
        private static float _judgmentReadyAt;

        /// <summary>
        /// Heal-over-time state of Gift of the Light. _giftUntil of 0 means inactive; otherwise
        /// ticks of _giftPerTick are applied every 0.5 s until it passes.
        /// </summary>
        private static float _giftUntil;
        private static float _giftNextTick;
        private static float _giftPerTick;

        /// <summary>
        /// -1 means V is not being tracked; otherwise it holds the Time.time of the press.
        /// _vHoldTried makes the hold check fire once per press, and _vSuppressGift stops the tap
        /// heal on release after a hold was attempted.
        /// </summary>
        private static float _vDown = -1f;
        private static bool _vHoldTried;
        private static bool _vSuppressGift;
        private static int _channelKind;            // 0 nada, 1 oración, 2 resurrección en masa
        /// <summary>
        /// Time.time at which the current channel began; CompleteChannel fires once ChannelLength
        /// has elapsed since then.
        /// </summary>
        private static float _channelStart;
        /// <summary>
        /// Kept so an older visual can be soft-released before a new one replaces it.
        /// </summary>
        private static GameObject _channelVisual;
        private static GameObject _giftVisual;

        /// <summary>
        /// The nearby-ally count is refreshed at most once per second; _allyLight caches the
        /// resulting extra regeneration per second.
        /// </summary>
        private static float _nextAllyCheck;
        private static float _allyLight;
        private static int _nearAllies;

        /// <summary>
        /// Same convention as _vDown but for the consecration key.
        /// </summary>
        private static float _hDown = -1f;
        private static float _nextWorldTick;
        private static float _nextPresenceTick;
        /// <summary>
        /// Starts 10 s in the past so the very first undead hit passes the 0.25 s throttle and
        /// grants Light.
        /// </summary>
        private static float _lastUndeadGain = -10f;
        /// <summary>
        /// True only while ApplyHoly routes its own hit, so UndeadDamagePatch does not add the
        /// undead bonus a second time on top of the doubled spirit damage.
        /// </summary>
        private static bool _holyDamage;
        /// <summary>
        /// One-second tier cache keyed by player reference; a different player object forces a
        /// recount.
        /// </summary>
        private static Player _tierPlayer;
        private static int _tierCache;
        private static float _tierCacheUntil;

        /// <summary>
        /// Intervention window: when it closes, how many suspensions it accepted, how many were
        /// revived, and whether the cooldown must be written when it closes.
        /// </summary>
        private static float _windowUntil;
        private static int _windowCount;
        private static int _windowRevived;
        private static bool _interventionCooldownPending;

        /// <summary>
        /// The fallen ally currently being revived through the E hold, with the Time.time the hold
        /// began.
        /// </summary>
        private static LNE_DraeneiNaaruSystem.Fallen _reviving;
        private static float _reviveStart;
        /// <summary>
        /// Non-null only while the local player is held in Light. It blocks input, attacks,
        /// movement and all incoming damage.
        /// </summary>
        private static LNE_DraeneiNaaruSystem.Suspension _suspension;
        /// <summary>
        /// Time.time until which GuardPatch swallows all damage after a revive, and a short window
        /// in which it lets the killing blow of ExpireSuspension through.
        /// </summary>
        private static float _invulnerableUntil;
        private static float _dyingUntil;
        private static LNE_DraeneiHold _hold;
        /// <summary>
        /// Allies who named the local player as guardian and were accepted by OnAllySuspended.
        /// </summary>
        private static readonly List<Fallen> FallenAllies = new List<Fallen>();
        /// <summary>
        /// Guardians that sent an "X" rejection to this victim. They are skipped by FindGuardian
        /// and cleared at the start of every new lethal hit.
        /// </summary>
        private static readonly HashSet<long> RejectedGuardians = new HashSet<long>();
        private static float _nextPartyRefresh;
        /// <summary>
        /// Built lazily on first aim, because layer names are resolved by LayerMask at run time.
        /// </summary>
        private static int _aimMask;

        /// <summary>
        /// Last values written to the ZDO. -1 never matches a real value, so the first Publish
        /// always writes.
        /// </summary>
        private static int _pubGuard = -1;
        private static int _pubPresence = -1;
        private static int _pubSuspended = -1;
        private static float _pubGuardTime = -1f;
        /// <summary>
        /// Pipe-delimited, sorted player-id lists. A bare "|" means empty, which ReservedGuardSlots
        /// treats as zero reservations.
        /// </summary>
        private static string _guardParty = "|";
        private static string _guardGuild = "|";
        /// <summary>
        /// Status-effect templates created once per id and reused by Effect.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Effects = new Dictionary<string, SE_Stats>();

        /// <summary>
        /// Next Time.time at which the kneel emote is reissued while suspended.
        /// </summary>
        private static float _nextKneelAt;

        private static GameObject _hud;
        private static RectTransform _lightFillRect;
        private static Image _lightFill;
        private static Text _tierText;
        private static Text _lightText;
        private static Text _statusText;
        private static Image _iconGift;
        private static Image _iconPrayer;
        private static Image _iconCons;
        private static Image _iconJudgment;
        private static Image _iconIntervention;
        private static Text _stateGift;
        private static Text _statePrayer;
        private static Text _stateCons;
        private static Text _stateJudgment;
        private static Text _stateIntervention;
        private static GameObject _castBar;
        private static RectTransform _castFill;
        private static Image _castFillImage;
        private static Text _castText;
        private static float _nextHud;
        private static Sprite _lightSprite;
        /// <summary>
        /// Width of the cast bar, which sits above the Light panel.
        /// </summary>
        private const float CastBarWidth = 220f;
        /// <summary>
        /// Ensures only the first HUD exception of the session is logged.
        /// </summary>
        private static bool _hudWarned;

        /// <summary>
        /// Guardian-side record of a suspended ally. Until is when the suspension expires; Since is
        /// when it was accepted, which gives the ZDO flag a grace period to arrive.
        /// </summary>
        private sealed class Fallen
        {
            internal Player Player;
            internal long Id;
            internal string Name;
            internal float Until;
            internal float Since;
        }

        /// <summary>
        /// Victim-side record: which guardian holds the local player, under which name, and until
        /// what Time.time.
        /// </summary>
        private sealed class Suspension
        {
            internal long Guardian;
            internal string GuardianName;
            internal float Until;
        }

        /// <summary>
        /// Each key falls back to V, H or E when its config entry is missing.
        /// </summary>
        private static KeyCode NaaruKey { get { return LNE_DraeneiNaaruConfig.NaaruKey != null ? LNE_DraeneiNaaruConfig.NaaruKey.Value : KeyCode.V; } }
        private static KeyCode ConsKey { get { return LNE_DraeneiNaaruConfig.ConsecrationKey != null ? LNE_DraeneiNaaruConfig.ConsecrationKey.Value : KeyCode.H; } }
        private static KeyCode ReviveKey { get { return LNE_DraeneiNaaruConfig.ReviveKey != null ? LNE_DraeneiNaaruConfig.ReviveKey.Value : KeyCode.E; } }

        /// <summary>
        /// Reads a config entry or returns the fallback when the entry was never bound.
        /// </summary>
        private static float Cfg(ConfigEntry<float> entry, float fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        private static int Cfg(ConfigEntry<int> entry, int fallback)
        {
            return entry != null ? entry.Value : fallback;
        }

        // Valor por nivel de bendición: tabla de la config si existe, si no la del GDD.
        private static float Curve(ConfigEntry<float>[] entries, float[] defaults, int tier)
        {
            // Out-of-range tiers are clamped, so tier 12 reads index 8. A config array that is
            // shorter or has a null slot falls back to the default table for that tier only.
            int safe = Mathf.Clamp(tier, 0, defaults.Length - 1);
            if (entries != null && safe < entries.Length && entries[safe] != null)
                return entries[safe].Value;
            return defaults[safe];
        }

        // Umbrales de nivel de bendición (configurables).
        private static int ConsUnlock => Cfg(LNE_DraeneiNaaruConfig.ConsecrationUnlockTier, 1);
        private static int PrayerUnlock => Cfg(LNE_DraeneiNaaruConfig.PrayerUnlockTier, 3);
        // Purificar despierta por defecto junto con la oración.
        private static int PurifyUnlock => Cfg(LNE_DraeneiNaaruConfig.PurifyUnlockTier, 3);
        private static int JudgmentUnlock => Cfg(LNE_DraeneiNaaruConfig.JudgmentUnlockTier, 4);
        private static int ReviveUnlock => Cfg(LNE_DraeneiNaaruConfig.ReviveUnlockTier, 4);
        private static int RemoteUnlock => Cfg(LNE_DraeneiNaaruConfig.RemoteReviveTier, 5);
        private static int PresenceUnlock => Cfg(LNE_DraeneiNaaruConfig.PresenceUnlockTier, 6);
        private static int MassUnlock => Cfg(LNE_DraeneiNaaruConfig.MassUnlockTier, 7);
        private static int MartyrUnlock => Cfg(LNE_DraeneiNaaruConfig.MartyrUnlockTier, 7);

        private static float GiftHeal(int tier) { return Curve(LNE_DraeneiNaaruConfig.GiftHeal, DefGiftHeal, tier); }
        private static float GiftCooldown(int tier) { return Curve(LNE_DraeneiNaaruConfig.GiftCooldown, DefGiftCooldown, tier); }
        private static float PrayerHeal(int tier) { return Curve(LNE_DraeneiNaaruConfig.PrayerHeal, DefPrayerHeal, tier); }
        private static float PrayerRadius(int tier) { return Curve(LNE_DraeneiNaaruConfig.PrayerRadius, DefPrayerRadius, tier); }
        private static float PrayerCooldown(int tier) { return Curve(LNE_DraeneiNaaruConfig.PrayerCooldown, DefPrayerCooldown, tier); }
        private static float ConsRadius(int tier) { return Curve(LNE_DraeneiNaaruConfig.ConsecrationRadius, DefConsRadius, tier); }
        private static float ConsDuration(int tier) { return Curve(LNE_DraeneiNaaruConfig.ConsecrationDuration, DefConsDuration, tier); }
        private static float ConsCooldown(int tier) { return Curve(LNE_DraeneiNaaruConfig.ConsecrationCooldown, DefConsCooldown, tier); }
        /// <summary>
        /// Rounds to the nearest integer and never goes below 0, so a negative config entry
        /// disables holding allies.
        /// </summary>
        private static int ReviveAllies(int tier) { return Mathf.Max(0, Mathf.RoundToInt(Curve(LNE_DraeneiNaaruConfig.ReviveAllies, DefReviveAllies, tier))); }
        private static float ReviveCooldownMinutes(int tier) { return Curve(LNE_DraeneiNaaruConfig.ReviveCooldown, DefReviveCooldown, tier); }
        private static float LockoutMinutes(int tier) { return Curve(LNE_DraeneiNaaruConfig.ReviveLockout, DefReviveLockout, tier); }
        private static float ReviveHealth(int tier) { return Curve(LNE_DraeneiNaaruConfig.ReviveHealth, DefReviveHealth, tier); }
        private static float SuspendTime(int tier) { return Curve(LNE_DraeneiNaaruConfig.SuspendTime, DefSuspendTime, tier); }
        private static float GiftCost { get { return Cfg(LNE_DraeneiNaaruConfig.GiftCost, 35f); } }
        private static float PrayerCost { get { return Cfg(LNE_DraeneiNaaruConfig.PrayerCost, 55f); } }
        private static float ConsCost { get { return Cfg(LNE_DraeneiNaaruConfig.ConsecrationCost, 40f); } }
        private static float JudgmentCost { get { return Cfg(LNE_DraeneiNaaruConfig.JudgmentCost, 50f); } }

        // Multiplicador de toda curación de este sistema: con Magia de sangre 100 añade
        // HealSkillBonus (0,4 por defecto).
        private static float HealMultiplier(Player player)
        {
            // Clamped to 0..3. Example: Blood Magic 50 with the default 0.4 gives 1 + 0.5 × 0.4 =
            // 1.2. Skill above 100 adds nothing more, and a failing skill lookup counts as 0.
            float power = Mathf.Clamp(Cfg(LNE_DraeneiNaaruConfig.HealSkillBonus, 0.4f), 0f, 3f);
            float skill = 0f;
            try { skill = player != null ? player.GetSkillLevel(Skills.SkillType.BloodMagic) : 0f; }
            catch { }
            return 1f + Mathf.Clamp01(skill / LightMax) * power;
        }

        private static float Power(Player player, float levelZero)
        {
            // Scales a base damage by tier, player and Elemental Magic through
            // LNE_RaceProgression.AbilityDamage.
            return LNE_RaceProgression.AbilityDamage(levelZero, GetBossTier(player), player, Skills.SkillType.ElementalMagic);
        }

        // 15 % al empezar hasta 30 % con los nueve niveles de bendición completos.
        private static float UndeadBonus(int tier)
        {
            // Linear in tier. Tier 4 gives 0.15 + (0.3 − 0.15) × 0.5 = 0.225, tier 8 reaches the
            // Deep North value, and tier 0 gives the base.
            float baseValue = Cfg(LNE_DraeneiNaaruConfig.UndeadBonus, 0.15f);
            float final = Cfg(LNE_DraeneiNaaruConfig.UndeadBonusDeepNorth, 0.3f);
            float advance = Mathf.Clamp01(tier / 8f);
            return Mathf.Lerp(baseValue, final, advance);
        }

        private static double Now()
        {
            // Uses network time when a ZNet instance exists, so custom-data timers survive relogs;
            // otherwise falls back to local Time.time.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        private static double GetData(Player player, string key)
        {
            // Returns 0 for a null player, missing key, unparsable text or any exception, so
            // callers treat absent timers as already expired.
            try
            {
                string value;
                double result;
                if (player != null && player.m_customData != null
                    && player.m_customData.TryGetValue(key, out value)
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                    return result;
            }
            catch { }
            return 0;
        }

        private static void SetData(Player player, string key, double value)
        {
            try
            {
                if (player != null && player.m_customData != null)
                    player.m_customData[key] = value.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        private static float LockoutRemaining(Player player)
        {
            // Stored end time minus now, never negative. Lockout, intervention and fragile soul
            // all use this pattern.
            return Mathf.Max(0f, (float)(GetData(player, LockoutKey) - Now()));
        }

        private static float InterventionRemaining(Player player)
        {
            return Mathf.Max(0f, (float)(GetData(player, InterventionKey) - Now()));
        }

        private static float FragileRemaining(Player player)
        {
            return Mathf.Max(0f, (float)(GetData(player, FragileKey) - Now()));
        }

        internal static bool IsDraenei(Player player)
        {
            // A player counts as Draenei only if one of the three race sources yields this prefab
            // name.
            return player != null && string.Equals(CurrentRacePrefab(player), RacePrefab, StringComparison.OrdinalIgnoreCase);
        }

        private static string CurrentRacePrefab(Player player)
        {
            // Sources are tried in order: the custom-data key, then the equipped race item's drop
            // prefab, then the ZDO string. The first non-blank one wins, and each is guarded so a
            // failure moves on to the next.
            if (player == null) return "";
            try
            {
                string stored;
                if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out stored) && !string.IsNullOrWhiteSpace(stored))
                    return CleanName(stored);
            }
            catch { }
            try
            {
                var equipment = player.GetComponent<LNE_RacialEquipment>();
                if (equipment != null && equipment.CurrentRaceItem != null && equipment.CurrentRaceItem.m_dropPrefab != null)
                    return CleanName(equipment.CurrentRaceItem.m_dropPrefab.name);
            }
            catch { }
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    var zdo = player.m_nview.GetZDO();
                    // Reads the race prefab name the racial equipment component publishes on the
                    // ZDO, which makes the race of remote players visible too.
                    string hash = zdo != null ? zdo.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(hash)) return CleanName(hash);
                }
            }
            catch { }
            return "";
        }

        private static string CleanName(string value)
        {
            // Trims and removes a trailing "(Clone)", so "LNE_Draenei(Clone)" becomes
            // "LNE_Draenei".
            string clean = (value ?? "").Trim();
            const string cloneSuffix = "(Clone)";
            if (clean.EndsWith(cloneSuffix, StringComparison.OrdinalIgnoreCase))
                clean = clean.Substring(0, clean.Length - cloneSuffix.Length).Trim();
            return clean;
        }

        // Nivel de bendición 0..8 derivado directo de los jefes del jugador.
        internal static int GetBossTier(Player player)
        {
            // A null player is tier 0. The same player within one second returns the cached value,
            // because this is called several times per frame by the HUD, input and damage patches.
            if (player == null) return 0;
            if (player == _tierPlayer && Time.time < _tierCacheUntil) return _tierCache;
            int mask = 0;
            for (int i = 0; i < BossTokens.Length; i++)
            {
                // Boss i sets bit i+1, so Eikthyr is bit 1 and the last entry is bit 8, before
                // LNE_RaceProgression converts the mask into a tier.
                if (HasBoss(player, i)) mask |= LNE_RaceProgression.MaskBit(i + 1);
            }
            // The result is clamped to 0..8 to match the nine-entry progression tables.
            int tier = Mathf.Clamp(LNE_RaceProgression.TierFromMask(mask), 0, 8);
            _tierPlayer = player;
            _tierCache = tier;
            _tierCacheUntil = Time.time + 1f;
            return tier;
        }

        private static bool HasBoss(Player player, int index)
        {
            // A boss counts if either the Draenei personal flag or the shared private-key list
            // records it.
            return HasPersonal(player, "LNE_Draenei_" + BossTokens[index]) || HasVenture(player, VentureKeys[index]);
        }

        private static bool HasPersonal(Player player, string key)
        {
            // Any non-blank value counts as defeated except "0" and "false" in any letter case.
            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            string value;
            return player.m_customData.TryGetValue(key, out value)
                && !string.IsNullOrWhiteSpace(value) && value != "0"
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasVenture(Player player, string key)
        {
            // This entry is answered by LNE_DeepNorthProgress rather than by the key list.
            if (key == "defeated_frozenking_p3")
                return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string raw;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out raw) || string.IsNullOrWhiteSpace(raw)) return false;
                // Entries are trimmed and compared case-insensitively, so "a, defeated_queen"
                // matches "defeated_queen".
                foreach (string part in raw.Split(','))
                {
                    if (string.Equals(part?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        // No-muerto: facción Undead o nombre de prefab característico.
        internal static bool IsUndead(Character character)
        {
            // Players are never undead, so the bonus and spirit damage only ever reach creatures.
            if (character == null || character is Player) return false;
            try
            {
                // The faction check comes first; the name tokens catch creatures outside the
                // Undead faction.
                if (character.m_faction == Character.Faction.Undead) return true;
                string name = character.name ?? "";
                foreach (string token in UndeadTokens)
                {
                    if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        private static void UpdateLocal(Player player)
        {
            // Runs for the local player only. The suspension is updated before anything else, so
            // an expired hold kills the player before input is read this frame.
            bool draenei = IsDraenei(player);
            bool alive = !player.IsDead();

            UpdateSuspension(player);
            // HUD errors are caught separately so a broken UI never stops ability logic.
            try { EnsureHud(); UpdateHud(player, draenei && alive); }
            catch (Exception ex) { WarnHud(ex); }

            if (!draenei || !alive)
            {
                CancelChannel(player, false);
                CancelRevive(player);
                _giftUntil = 0f;
                if (!draenei) { FallenAllies.Clear(); _windowUntil = 0f; _windowCount = 0; _windowRevived = 0; _interventionCooldownPending = false; }
                // Publishing zero guard slots removes this player from other victims' guardian
                // search.
                Publish(player, 0, 0f, false);
                SafeCastBar(player);
                return;
            }

            // Order matters: Light must refill before input spends it, and UpdateIntervention
            // prunes stale fallen allies before HandleRevive and the input checks use the list.
            // Publish then reflects this frame's window count.
            int tier = GetBossTier(player);
            UpdateLight(player);
            UpdateGift(player);
            UpdateIntervention(player, tier);
            HandleInput(player, tier);
            Publish(player, GuardCapacity(player, tier), SuspendTime(tier), tier >= PresenceUnlock);
            SafeCastBar(player);
        }

        private static void HandleInput(Player player, int tier)
        {
            // Being suspended counts as blocked, so a held player cannot cast.
            bool blocked = GameplayInputBlocked() || _suspension != null;

            // Naaru (V): tocar cura; mantener lanza la oración (nivel 3) o la resurrección en
            // masa (nivel 7 con aliados suspendidos cerca).
            if (_vDown < 0)
            {
                // A new V press is ignored while reviving, because E and V would otherwise both
                // drive a channel.
                if (!blocked && _reviving == null && Input.GetKeyDown(NaaruKey))
                {
                    _vDown = Time.time;
                    _vHoldTried = false;
                    _vSuppressGift = false;
                }
            }
            else if (_channelKind == 0)
            {
                float held = Time.time - _vDown;
                // Releasing before HoldThreshold is a tap and casts Gift, unless a hold attempt
                // already suppressed it.
                if (!Input.GetKey(NaaruKey))
                {
                    _vDown = -1f;
                    if (!blocked && !_vSuppressGift) TryGift(player, tier);
                }
                else if (!_vHoldTried && held >= HoldThreshold)
                {
                    _vHoldTried = true;
                    // BeginChannel runs once per press. It may start nothing, for example below
                    // the prayer tier with nobody to revive, and then the release still casts
                    // Gift.
                    BeginChannel(player, tier);
                }
            }
            else
            {
                // While channelling, releasing V or any UI block interrupts. Reaching
                // ChannelLength completes it even if V is still held.
                if (!Input.GetKey(NaaruKey) || blocked) CancelChannel(player, true);
                else if (Time.time - _channelStart >= ChannelLength(_channelKind)) CompleteChannel(player, tier);
            }

            // Consagración, H: tocar consagra el suelo bajo los pies; mantener (nivel 4) juicio.
            if (_hDown < 0)
            {
                // H presses are ignored during a V channel or a revive so the two cannot overlap.
                if (!blocked && _channelKind == 0 && _reviving == null && Input.GetKeyDown(ConsKey)) _hDown = Time.time;
            }
            else if (!Input.GetKey(ConsKey))
            {
                _hDown = -1f;
                // Release before the hold fires is a tap: Consecration. Below the judgment tier a
                // long hold still ends in Consecration on release.
                if (!blocked) TryConsecration(player, tier);
            }
            else if (tier >= JudgmentUnlock && Time.time - _hDown >= HoldThreshold)
            {
                // At judgment tier, Judgment fires as soon as the hold reaches HoldThreshold,
                // without waiting for release. Resetting _hDown stops the later release from also
                // casting Consecration.
                _hDown = -1f;
                if (!blocked) TryJudgment(player, tier);
            }
        }

        private static float ChannelLength(int kind)
        {
            // Kind 2 is mass revive and any other kind the prayer. Both are floored at 0.1 s so a
            // zero config value cannot complete in the same frame.
            return kind == 2 ? Mathf.Max(0.1f, Cfg(LNE_DraeneiNaaruConfig.MassChannel, 1.5f)) : Mathf.Max(0.1f, Cfg(LNE_DraeneiNaaruConfig.PrayerChannel, 1.2f));
        }

        private static bool CheckLockout(Player player)
        {
            // Returns true when no lockout remains; otherwise it shows the time left and refuses
            // the cast.
            float left = LockoutRemaining(player);
            if (left <= 0f) return true;
            player.Message(MessageHud.MessageType.Center, T("Luz agotada: tus habilidades vuelven en ", "Exhausted Light: your abilities return in ") + Clock(left) + ".");
            return false;
        }

        private static bool CheckReady(Player player, float readyAt, string es, string en)
        {
            if (Time.time >= readyAt) return true;
            player.Message(MessageHud.MessageType.Center, T(es, en) + T(" en recarga: ", " cooldown: ") + Mathf.CeilToInt(readyAt - Time.time) + " s.");
            return false;
        }

        private static bool CheckLight(Player player, float cost)
        {
            // The 0.001 tolerance stops float drift such as 34.9999 from refusing a cast that
            // costs 35.
            if (_light + 0.001f >= cost) return true;
            player.Message(MessageHud.MessageType.Center, T("Te falta Luz (necesitas ", "Not enough Light (you need ") + Mathf.CeilToInt(cost) + ").");
            return false;
        }

        private static void TryGift(Player player, int tier)
        {
            // The checks run in order lockout, cooldown, Light, and the first failure shows its
            // own message and stops the cast.
            if (!CheckLockout(player) || !CheckReady(player, _giftReadyAt, "Don de la Luz", "Gift of the Light") || !CheckLight(player, GiftCost)) return;
            _light -= GiftCost;
            float duration = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.GiftDuration, 6f));
            float total = player.GetMaxHealth() * GiftHeal(tier) * HealMultiplier(player);
            // One tick per 0.5 s. With the default 6 s duration that is 12 ticks; 200 max health,
            // 0.26 heal and a 1.2 multiplier give 62.4 total, or 5.2 per tick.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(duration / 0.5f)); // cada 0.5 s
            _giftPerTick = total / ticks;
            _giftUntil = Time.time + duration;
            _giftNextTick = Time.time + 0.5f;
            _giftReadyAt = Time.time + GiftCooldown(tier);
            // A recast during an active gift replaces both the heal-over-time values and the
            // visual.
            if (_giftVisual != null) LNE_GlyphVfx.SoftRelease(_giftVisual, 0.5f);
            _giftVisual = LNE_DraeneiVfx.Gift(player.transform, duration);
            // Payload "g;duration" lets other clients show the gift visual, clamped on receipt to
            // 0.5..60 s.
            Send(player, "g;" + F(duration));
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.TopLeft, T("Don de la Luz: +", "Gift of the Light: +") + Mathf.RoundToInt(total) + T(" de vida en ", " health over ") + N(duration) + " s");
        }

        private static void UpdateGift(Player player)
        {
            if (_giftUntil <= 0f) return;
            // Applies at most one tick per frame and only while the next tick is within 0.01 s of
            // the end. With ticks from start+0.5 to start+6 that is the 12 planned ticks.
            if (Time.time >= _giftNextTick && _giftNextTick <= _giftUntil + 0.01f)
            {
                _giftNextTick += 0.5f;
                try { player.Heal(_giftPerTick, true); } catch { }
            }
            // The small margin past the end lets the last tick land before the state is cleared.
            if (Time.time > _giftUntil + 0.05f) _giftUntil = 0f;
        }

        // Resurrección en masa (nivel 7) si hay aliados suspendidos a la vista; si no, la
        // Oración de sanación (nivel 3).
        private static void BeginChannel(Player player, int tier)
        {
            // Mass revive wins when the tier allows it and any fallen ally is in MassRange. It
            // skips lockout, cooldown and Light checks and costs nothing.
            int kind = 0;
            if (tier >= MassUnlock && FallenInRange(player, Cfg(LNE_DraeneiNaaruConfig.MassRange, 25f)) > 0) kind = 2;
            else if (tier >= PrayerUnlock)
            {
                // Suppression is set before the checks, so a prayer refused for cooldown or Light
                // does not fall back to Gift when V is released.
                _vSuppressGift = true;
                if (!CheckLockout(player) || !CheckReady(player, _prayerReadyAt, "Oración de sanación", "Healing Prayer") || !CheckLight(player, PrayerCost)) return;
                kind = 1;
            }
            if (kind == 0) return;
            _vSuppressGift = true;
            _channelKind = kind;
            _channelStart = Time.time;
            if (_channelVisual != null) LNE_GlyphVfx.SoftRelease(_channelVisual, 0.4f);
            _channelVisual = LNE_DraeneiVfx.Channel(player.transform, kind == 2);
            // "c;1;kind" tells other clients to show the channel visual, with the mass variant for
            // kind 2.
            Send(player, "c;1;" + kind.ToString(CultureInfo.InvariantCulture));
        }

        private static void CancelChannel(Player player, bool message)
        {
            // With no channel running, only a key press left over from a death is cleared; the
            // live press is kept so a tap still works.
            if (_channelKind == 0)
            {
                // Sin canalización: si murió con la tecla pulsada, se olvida la pulsación.
                if (_vDown >= 0f && player != null && player.IsDead()) _vDown = -1f;
                return;
            }
            // Clearing _vDown too means the still-held key cannot restart a channel until it is
            // pressed again.
            _channelKind = 0;
            _vDown = -1f;
            if (_channelVisual != null) LNE_GlyphVfx.SoftRelease(_channelVisual, 0.4f);
            _channelVisual = null;
            Send(player, "c;0");
            if (message && player != null) player.Message(MessageHud.MessageType.TopLeft, T("Interrumpes la oración.", "You interrupt the prayer."));
        }

        private static void CompleteChannel(Player player, int tier)
        {
            // State is cleared and "c;0" sent before the effect, so an exception inside the effect
            // cannot leave a channel stuck.
            int kind = _channelKind;
            _channelKind = 0;
            _vDown = -1f;
            if (_channelVisual != null) LNE_GlyphVfx.SoftRelease(_channelVisual, 0.6f);
            _channelVisual = null;
            Send(player, "c;0");
            if (kind == 2) MassRevive(player, tier);
            else if (kind == 1) CastPrayer(player, tier);
        }

        private static void CastPrayer(Player player, int tier)
        {
            // Light is checked again because it was only checked at channel start. Cost and
            // cooldown are charged here, so an interrupted prayer costs nothing.
            if (!CheckLight(player, PrayerCost)) return;
            _light -= PrayerCost;
            _prayerReadyAt = Time.time + PrayerCooldown(tier);
            float radius = PrayerRadius(tier);
            float pct = PrayerHeal(tier) * HealMultiplier(player);
            bool cleanse = tier >= PurifyUnlock;
            Vector3 center = player.transform.position;
            int healed = ApplyPrayer(player, center, radius, pct, cleanse, false);
            LNE_DraeneiVfx.Prayer(center, radius);
            // Fields after the tag: x, y, z at indices 1..3, radius at 4, heal fraction at 5 and
            // cleanse flag at 6, matching the "P" case in Receive.
            Send(player, "P;" + V(center) + ";" + F(radius) + ";" + F(pct) + ";" + (cleanse ? "1" : "0"));
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.TopLeft, T("Oración de sanación: ", "Healing Prayer: ") + healed + T(healed == 1 ? " curado" : " curados", " healed") + (cleanse ? T(" · purificados", " · purified") : ""));
        }

        // Cura al jugador local si el lanzador puede curarlo y a los animales domados propios.
        private static int ApplyPrayer(Player caster, Vector3 center, float radius, float pct, bool cleanse, bool skipLocal)
        {
            // Every client runs this with the same payload. Each heals only itself and the tames
            // its network view owns, so the returned count covers only this client's targets.
            int healed = 0;
            Player local = Player.m_localPlayer;
            // skipLocal lets Martyr exclude the dead caster. Allowed keeps a PvP enemy of the
            // caster from being healed.
            if (!skipLocal && local != null && !local.IsDead() && Allowed(caster, local) && Within(local, center, radius))
            {
                try { local.Heal(local.GetMaxHealth() * pct, true); } catch { }
                if (cleanse) Cleanse(local);
                healed++;
            }
            List<Character> all = Character.GetAllCharacters();
            if (all != null)
            {
                foreach (Character c in all)
                {
                    if (c == null || c is Player || c.IsDead() || !Within(c, center, radius)) continue;
                    bool tamed = false;
                    try { tamed = c.IsTamed(); } catch { }
                    if (!tamed) continue;
                    try
                    {
                        // Only the owning client heals a tame, so running the same payload on
                        // several clients still heals each creature once.
                        if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner())
                        {
                            c.Heal(c.GetMaxHealth() * pct, true);
                            if (cleanse) Cleanse(c);
                            healed++;
                        }
                    }
                    catch { }
                    // The pulse plays for every tame in range, including ones this client does not
                    // own, so every client sees the same effect.
                    LNE_RaceVfxKit.HealPulse(c.transform, Gold);
                }
            }
            // Other players only get a visual pulse here; their own client applies the heal when
            // it receives the payload.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && !p.IsDead() && Allowed(caster, p) && Within(p, center, radius))
                    LNE_RaceVfxKit.HealPulse(p.transform, Gold);
            }
            return healed;
        }

        private static bool Within(Character c, Vector3 center, float radius)
        {
            if (c == null) return false;
            Vector3 d = c.transform.position - center;
            // Horizontal circle plus a vertical band of max(3, r/2). For r = 8 a target up to 4 m
            // above or below counts, and for r = 3 the band is 3 m.
            return d.x * d.x + d.z * d.z <= radius * radius
                && Mathf.Abs(d.y) <= Mathf.Max(3f, radius * 0.5f);
        }

        private static bool Allowed(Player caster, Player target)
        {
            // Self-targeting and null cases are allowed. Healing is refused only when both players
            // have PvP on, and a failing PvP query counts as allowed.
            if (caster == null || target == null || caster == target) return true;
            try { return !caster.IsPVPEnabled() || !target.IsPVPEnabled(); }
            catch { return true; }
        }

        private static void Cleanse(Character c)
        {
            SEMan seman = null;
            try { seman = c != null ? c.GetSEMan() : null; } catch { }
            if (seman == null) return;
            foreach (int hash in CleanseHashes)
            {
                // Each effect is removed in its own try, so one failure does not stop the rest.
                try { if (seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash, false); } catch { }
            }
        }

        private static void TryConsecration(Player player, int tier)
        {
            // Below the unlock tier the tap only explains which boss awakens the ability.
            if (tier < ConsUnlock) { player.Message(MessageHud.MessageType.Center, T("La Consagración despierta al derrotar a Eikthyr.", "Consecration awakens after defeating Eikthyr.")); return; }
            if (!CheckLockout(player) || !CheckReady(player, _consReadyAt, "Consagración", "Consecration") || !CheckLight(player, ConsCost)) return;
            _light -= ConsCost;
            _consReadyAt = Time.time + ConsCooldown(tier);
            float radius = ConsRadius(tier);
            float duration = ConsDuration(tier);
            // The heal is a fraction of maximum health per tick, scaled by HealMultiplier, and
            // never negative.
            float healPerTick = Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.ConsecrationHeal, 0.015f)) * HealMultiplier(player);
            bool cleanse = tier >= PurifyUnlock;
            float damage = Power(player, Cfg(LNE_DraeneiNaaruConfig.ConsecrationDamage, 4f));
            // The consecration is centred on the ground below the player rather than at foot
            // height.
            Vector3 point = LNE_RaceVfxKit.GroundPoint(player.transform.position);
            LNE_DraeneiConsecration.Create(player, point, radius, duration, healPerTick, cleanse, damage, true);
            // Fields: x, y, z at 1..3, radius 4, duration 5, heal per tick 6, cleanse 7 and damage
            // 8; the receiver clamps each one.
            Send(player, "Z;" + V(point) + ";" + F(radius) + ";" + F(duration) + ";" + F(healPerTick) + ";" + (cleanse ? "1" : "0") + ";" + F(damage));
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.TopLeft, T("Consagración", "Consecration"));
        }

        // Juicio de la Luz (nivel 4, mantener H): marca el suelo bajo la mirada y, tras
        // una pausa, cae un pilar de luz.
        private static void TryJudgment(Player player, int tier)
        {
            if (!CheckLockout(player) || !CheckReady(player, _judgmentReadyAt, "Juicio de la Luz", "Judgment of the Light") || !CheckLight(player, JudgmentCost)) return;
            _light -= JudgmentCost;
            // Judgment's cooldown does not scale with tier; it comes straight from config.
            _judgmentReadyAt = Time.time + Cfg(LNE_DraeneiNaaruConfig.JudgmentCooldown, 20f);
            float radius = Cfg(LNE_DraeneiNaaruConfig.JudgmentRadius, 3.5f);
            float delay = Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.JudgmentDelay, 1.0f));
            float damage = Power(player, Cfg(LNE_DraeneiNaaruConfig.JudgmentDamage, 25f));
            // The target is up to 22 m from the player; see AimPoint for the fallback when nothing
            // is hit.
            Vector3 point = AimPoint(player, 22f);
            LNE_DraeneiJudgment.Spawn(player, point, radius, delay, damage, true);
            Send(player, "J;" + V(point) + ";" + F(radius) + ";" + F(delay));
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.TopLeft, T("Juicio de la Luz", "Judgment of the Light"));
        }

        private static Vector3 AimPoint(Player player, float range)
        {
            // The camera ray runs up to 60 m. Hits are sorted nearest first, the player's own
            // colliders are skipped, and the first hit within range of the player's body is used.
            if (_aimMask == 0)
                _aimMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "character", "character_net");
            Vector3 flat = player.transform.forward;
            flat.y = 0f;
            // A facing that is almost vertical flattens to near zero, so world forward is used to
            // keep the fallback finite.
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.forward;
            flat.Normalize();
            // Without a usable hit, the point 6 m ahead of the player on the ground is used.
            Vector3 fallback = player.transform.position + flat * 6f;
            try
            {
                var cam = GameCamera.instance;
                var origin = cam != null ? cam.transform.position : player.GetEyePoint();
                var direction = cam != null ? cam.transform.forward : player.GetLookDir();
                var hits = Physics.RaycastAll(origin, direction, 60f, _aimMask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (var hit in hits)
                {
                    if (hit.collider != null && hit.collider.transform.IsChildOf(player.transform))
                        continue;
                    if (Vector3.Distance(hit.point, player.transform.position) <= range)
                        return LNE_RaceVfxKit.GroundPoint(hit.point);
                }
            }
            catch { }
            return LNE_RaceVfxKit.GroundPoint(fallback);
        }

        // Daño sagrado del jugador: como espíritu y doble a los no-muertos.
        internal static void ApplyHoly(Player owner, Character target, float amount,
            Vector3 point, float push)
        {
            // Nothing is done for a zero or negative amount or a target CanDamage refuses.
            if (owner == null || target == null || amount <= 0f || !CanDamage(owner, target))
                return;
            Vector3 dir = target.GetCenterPoint() - point;
            HitData hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up,
                m_pushForce = push,
                m_backstabBonus = 1f,
                m_staggerMultiplier = 1f,
                m_skill = Skills.SkillType.ElementalMagic,
                m_dodgeable = false,
                m_blockable = true
            };
            // Undead take twice the amount as spirit damage and everything else takes plain
            // damage, so 25 becomes 50 spirit against a draugr.
            if (IsUndead(target)) hit.m_damage.m_spirit = amount * 2f;
            else hit.m_damage.m_damage = amount;
            try { hit.m_skillLevel = owner.GetSkillLevel(Skills.SkillType.ElementalMagic); }
            catch { hit.m_skillLevel = 0f; }
            hit.SetAttacker(owner);
            // The flag is cleared in finally so an exception inside Damage cannot leave the undead
            // bonus switched off.
            _holyDamage = true;
            try { Route(target, hit); }
            finally { _holyDamage = false; }
        }

        private static void Route(Character target, HitData hit)
        {
            Player remote = target as Player;
            // A remote player's damage goes by RPC to the client that owns it; local objects and
            // owner-less players fall through to a direct Damage call.
            if (remote != null && remote != Player.m_localPlayer && remote.m_nview != null
                && remote.m_nview.IsValid())
            {
                // Un jugador remoto recibe el golpe por RPC en su dueño.
                try { long owner = remote.GetOwner(); if (owner != 0) { remote.m_nview.InvokeRPC(owner, "RPC_Damage", hit); return; } }
                catch { }
            }
            target.Damage(hit);
        }

        internal static bool CanDamage(Player attacker, Character target)
        {
            // Self, dead and tamed targets are never damaged.
            if (attacker == null || target == null || target == attacker || target.IsDead()) return false;
            try { if (target.IsTamed()) return false; }
            catch { }
            Player player = target as Player;
            if (player == null) return true;
            // Players can be hit only when both attacker and target have PvP on; a failing query
            // counts as no.
            try { return attacker.IsPVPEnabled() && player.IsPVPEnabled(); }
            catch { return false; }
        }

        internal static List<Character> CharactersNear(Vector3 point, float radius)
        {
            List<Character> result = new List<Character>();
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return result;
            foreach (Character c in all)
            {
                if (c == null || c.IsDead()) continue;
                // The target's own radius is added, so large creatures count as soon as their edge
                // reaches the area, measured from their centre point.
                float limit = radius + c.GetRadius();
                if ((c.GetCenterPoint() - point).sqrMagnitude <= limit * limit) result.Add(c);
            }
            return result;
        }

        private static void UpdateLight(Player player)
        {
            // Allies are counted at most once per second. Example: 2 allies with 0.35 each add
            // 0.7, giving 1.7 Light per second on the default base of 1. More than 3 allies add
            // nothing more.
            if (Time.time >= _nextAllyCheck)
            {
                _nextAllyCheck = Time.time + 1f;
                _nearAllies = 0;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && p != player && !p.IsDead() && (p.transform.position - player.transform.position).sqrMagnitude <= AllyLightRange * AllyLightRange)
                        _nearAllies++;
                }
                _allyLight = Mathf.Min(3, _nearAllies) * Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.LightPerAlly, 0.35f));
            }
            float rate = Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.LightRegen, 1f)) + _allyLight;
            // Regeneration is frame-rate independent through Time.deltaTime and capped at
            // LightMax.
            _light = Mathf.Min(LightMax, _light + rate * Time.deltaTime);
        }

        private static void GainLight(float amount)
        {
            // Non-positive amounts are ignored so this can only add Light.
            if (amount > 0f) _light = Mathf.Min(LightMax, _light + amount);
        }

        internal static bool TryFillLightForAdmin(Player player, float amount, out float value)
        {
            value = 0f;
            if (player == null || !IsDraenei(player)) return false;
            // A negative amount means fill to LightMax; any other amount is clamped to
            // 0..LightMax.
            if (amount < 0f) amount = LightMax;
            _light = Mathf.Clamp(amount, 0f, LightMax);
            value = _light;
            return true;
        }

        internal static bool TryResetCooldownsForAdmin(Player player, bool abilities, bool global)
        {
            // Requires the local Draenei, local admin rights, dev commands, and at least one of
            // the two reset groups.
            if (player == null || player != Player.m_localPlayer
                || !IsDraenei(player)
                || !LNE_CreatorLineages.IsLocalAdmin
                || !LNE_RaceCommandSystem.HasDevCommands()
                || (!abilities && !global))
                return false;

            if (abilities)
            {
                // Ability cooldowns and the stored intervention cooldown are reset, and the
                // pending cooldown is dropped so a closing window does not write it back.
                _judgmentReadyAt = _consReadyAt = _prayerReadyAt = _giftReadyAt = 0f;
                if (player.m_customData != null)
                    player.m_customData.Remove(InterventionKey);
                _interventionCooldownPending = false;
            }

            if (global)
            {
                // The global reset removes the lockout timer and its status effect together, so
                // RestoreTimedEffects does not bring it back.
                if (player.m_customData != null)
                    player.m_customData.Remove(LockoutKey);
                RemoveEffect(player, ExhaustedEffect());
            }

            // Zero forces the HUD to refresh on the next frame instead of after its 0.1 s
            // throttle.
            _nextHud = 0f;
            return true;
        }

        internal static bool ClearFragileSoulLocal(Player player)
        {
            // Only the local player's own fragile soul can be cleared; both the timer and the
            // visible effect are removed.
            if (player == null || player != Player.m_localPlayer)
                return false;
            if (player.m_customData != null) player.m_customData.Remove(FragileKey);
            RemoveEffect(player, FragileEffect());
            return true;
        }

        private static void PlayCastGesture(Player player)
        {
            try
            {
                // Missing clips are skipped quietly; the gesture is only visual.
                var clip = LNE_RaceOneShotAnimation.FindClip(CastClipNames);
                if (clip != null)
                    LNE_RaceOneShotAnimation.Play(player, clip, true, 1.1f, 0.1f, 0.25f, true);
            }
            catch { }
        }

        // Aliados que la ventana actual aún puede sostener; cero sin Intervención, muerto o
        // con la Intervención en recarga.
        private static int GuardCapacity(Player player, int tier)
        {
            // Example: tier 7 allows 4 allies, and one already accepted in this window leaves 3.
            // Below the revive tier, while dead or while cooling down it is 0.
            if (tier < ReviveUnlock
                || player.IsDead()
                || InterventionRemaining(player) > 0f) return 0;
            return Mathf.Max(0, ReviveAllies(tier) - _windowCount);
        }

        private static int FallenInRange(Player player, float range)
        {
            int count = 0;
            foreach (Fallen f in FallenAllies)
            {
                // Counts fallen allies within range regardless of alliance; MassRevive filters
                // again before reviving.
                if (f.Player != null && (f.Player.transform.position - player.transform.position).sqrMagnitude <= range * range) count++;
            }
            return count;
        }

        private static bool IsSuspendedRemote(Player p)
        {
            // Reads the victim's own published flag, so it is true only after their ZDO update has
            // arrived.
            try { return p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetBool(SuspendedHash); }
            catch { return false; }
        }

        private static void UpdateIntervention(Player player, int tier)
        {
            float now = Time.time;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = FallenAllies.Count - 1; i >= 0; i--)
            {
                Fallen f = FallenAllies[i];
                // friendlyStill is true when the ally is alive but fails the alliance check on
                // cached lists. That ally is rejected with "X" so their client can look for
                // another guardian.
                bool friendlyStill = f.Player != null && !f.Player.IsDead() &&
                    !ReviveFriendly(player, f.Player, false);
                // Se retira al caído que murió, expiró, ya no es aliado o dejó de publicar la suspensión.
                if (!(f.Player == null || f.Player.IsDead()
                        || now > f.Until + 1f
                        || friendlyStill
                        || (now - f.Since > 1.5f && !IsSuspendedRemote(f.Player)))) continue;
                if (_reviving == f) CancelRevive(player);
                if (friendlyStill) Send(player, "X;" + f.Id.ToString(CultureInfo.InvariantCulture));
                FallenAllies.RemoveAt(i);
            }
            // The window closes only once its time has passed and nobody is left suspended, so a
            // late revive can still land inside it.
            if (_windowUntil > 0f && now >= _windowUntil && FallenAllies.Count == 0)
            {
                // La recarga empieza al cerrar la ventana tras una intervención exitosa.
                if (_windowRevived > 0 && _interventionCooldownPending)
                {
                    float cdMinutes = ReviveCooldownMinutes(tier);
                    // The cooldown is written only when at least one revive happened in this
                    // window; a window where every ally expired costs nothing.
                    SetData(player, InterventionKey, Now() + cdMinutes * 60.0);
                    player.Message(MessageHud.MessageType.TopLeft,
                        T("Intervención de la Luz en recarga: ", "Light Intervention cooldown: ")
                        + Clock(cdMinutes * 60f));
                }
                _windowUntil = 0f;
                _windowCount = 0;
                _windowRevived = 0;
                _interventionCooldownPending = false;
            }
            // The revive hold is driven from here every frame, after stale entries are gone.
            HandleRevive(player, tier);
        }

        private static Fallen Nearest(Player player, float range)
        {
            Fallen nearest = null;
            // Starts at the squared range, so nothing farther qualifies. Because of <=, equal
            // distances pick the later entry.
            float best = range * range;
            foreach (Fallen f in FallenAllies)
            {
                if (f.Player == null) continue;
                float d = (f.Player.transform.position - player.transform.position).sqrMagnitude;
                if (d <= best) { nearest = f; best = d; }
            }
            return nearest;
        }

        private static float TouchRange
        {
            // The range and hold settings are floored at 0.5 m and 0.1 s so a zero config value
            // stays usable.
            get { return Mathf.Max(0.5f, Cfg(LNE_DraeneiNaaruConfig.TouchRange, 2.5f)); }
        }

        private static float RemoteRange
        {
            get { return Mathf.Max(0.5f, Cfg(LNE_DraeneiNaaruConfig.RemoteRange, 8f)); }
        }

        private static float TouchHold
        {
            get { return Mathf.Max(0.1f, Cfg(LNE_DraeneiNaaruConfig.TouchHold, 3f)); }
        }

        private static float RemoteHold
        {
            get { return Mathf.Max(0.1f, Cfg(LNE_DraeneiNaaruConfig.RemoteHold, 2f)); }
        }

        // Mantener la tecla de revivir junto al caído más cercano; soltarla cancela el enlace.
        private static void HandleRevive(Player player, int tier)
        {
            // With nobody to revive, below the tier or while channelling, any running link is
            // dropped.
            if (FallenAllies.Count == 0 || tier < ReviveUnlock || _channelKind != 0)
            {
                CancelRevive(player);
                return;
            }
            // From the remote tier on, the longer RemoteRange and the shorter RemoteHold apply.
            bool remote = tier >= RemoteUnlock;
            Fallen target = Nearest(player, remote ? RemoteRange : TouchRange);
            bool holding = target != null && !GameplayInputBlocked() && Input.GetKey(ReviveKey);
            if (!holding) { CancelRevive(player); return; }
            // Switching to another target restarts the hold timer and moves the link visual.
            // "W;id;1" tells other clients, and the victim, that a revive is in progress.
            if (_reviving != target)
            {
                CancelRevive(player);
                _reviving = target;
                _reviveStart = Time.time;
                SetLinkVisual(target.Player, true);
                Send(player, "W;" + target.Id.ToString(CultureInfo.InvariantCulture) + ";1");
            }
            // Holding E the full hold time completes the revive even if other keys change.
            if (Time.time - _reviveStart >= (remote ? RemoteHold : TouchHold))
                CompleteRevive(player, tier, target);
        }

        private static void CancelRevive(Player player)
        {
            // Safe to call every frame; it acts only when a link exists and always sends "W;id;0".
            if (_reviving == null) return;
            Fallen was = _reviving;
            _reviving = null;
            if (was.Player != null) SetLinkVisual(was.Player, false);
            Send(player, "W;" + was.Id.ToString(CultureInfo.InvariantCulture) + ";0");
        }

        // Al completar el revivir se revalida al aliado en ese mismo momento.
        private static void CompleteRevive(Player player, int tier, Fallen target)
        {
            // The alliance is checked live, not from cache, because PvP or party state may have
            // changed during the hold.
            if (target.Player == null || !ReviveFriendly(player, target.Player))
            {
                CancelRevive(player);
                return;
            }
            _reviving = null;
            if (target.Player != null) SetLinkVisual(target.Player, false);
            // The link is closed before the revive payload so the victim drops the link before
            // ending the suspension.
            Send(player, "W;" + target.Id.ToString(CultureInfo.InvariantCulture) + ";0");
            ReviveAlly(player, tier, target);
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.Center, T("¡", "") + target.Name + T(" vuelve a la vida por la Luz!", " returns to life through the Light!"));
        }

        // Envía el revivir al aliado; el primero de la ventana agota la Luz y deja pendiente la recarga.
        private static void ReviveAlly(Player player, int tier, Fallen target)
        {
            if (target.Player == null || !ReviveFriendly(player, target.Player)) return;
            // Removing the entry first keeps the same ally from being revived twice in one frame
            // by MassRevive or HandleRevive.
            FallenAllies.Remove(target);
            // "R;id;health;invulnerable". Only the client whose player id matches acts on it, and
            // it clamps both values again.
            Send(player, "R;" + target.Id.ToString(CultureInfo.InvariantCulture) + ";" + F(ReviveHealth(tier))
                + ";" + F(Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.ReviveInvulnerable, 3f))));
            _interventionCooldownPending = true;
            _windowRevived++;
            // Only the first revive of a window starts the lockout, so reviving several allies
            // costs one lockout.
            if (_windowRevived == 1) StartLockout(player, tier);
        }

        private static void StartLockout(Player player, int tier)
        {
            float minutes = LockoutMinutes(tier);
            // A lockout of zero or fewer minutes disables the penalty.
            if (minutes <= 0f) return;
            SetData(player, LockoutKey, Now() + minutes * 60.0);
            ApplyEffect(player, ExhaustedEffect(), minutes * 60f);
        }

        // Resurrección en masa: revive a todos los aliados suspendidos en alcance.
        private static void MassRevive(Player player, int tier)
        {
            // Targets are re-filtered with a live alliance check and collected first, because
            // ReviveAlly removes entries from FallenAllies while looping.
            float range = Cfg(LNE_DraeneiNaaruConfig.MassRange, 25f);
            List<Fallen> targets = new List<Fallen>();
            foreach (Fallen f in FallenAllies)
            {
                if (f.Player != null && ReviveFriendly(player, f.Player)
                    && (f.Player.transform.position - player.transform.position).sqrMagnitude <= range * range)
                    targets.Add(f);
            }
            // If nobody qualifies, no visual plays and no cost applies.
            if (targets.Count == 0) return;
            Vector3 center = player.transform.position;
            LNE_DraeneiVfx.MassRevive(center, range);
            Send(player, "Q;" + V(center) + ";" + F(range));
            foreach (Fallen f in targets) ReviveAlly(player, tier, f);
            PlayCastGesture(player);
            player.Message(MessageHud.MessageType.Center, T("Resurrección en masa: ", "Mass Resurrection: ") + targets.Count + T(targets.Count == 1 ? " aliado vuelve a la vida." : " aliados vuelven a la vida.", targets.Count == 1 ? " ally returns to life." : " allies return to life."));
        }

        // Publica en el ZDO el alma frágil, la guardia, las listas de grupo y gremio, sus cupos
        // y la presencia; solo escribe lo que cambió.
        private static void Publish(Player player, int guard, float guardTime, bool presence)
        {
            ZDO zdo = null;
            // Only the owner may write the ZDO; on any other client this returns without
            // publishing.
            try { if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()) zdo = player.m_nview.GetZDO(); }
            catch { }
            if (zdo == null) return;
            // The fragile end time is published as whole seconds rounded up, so readers never see
            // it end early.
            long frozenUntil = (long)Math.Ceiling(GetData(player, FragileKey));
            if (zdo.GetLong(FragileUntilHash, 0L) != frozenUntil)
                zdo.Set(FragileUntilHash, frozenUntil);
            // Member lists are refreshed before capacities are computed, because reservations
            // depend on them. Guard time of 0 clears them.
            RefreshGuardAllies(player, guardTime > 0f);
            int guildCapacity = GuildGuardCapacity(player, guard);
            // Public slots are 0 under PvP. Example: guard 4 with one eligible party member nearby
            // gives guild 3; two eligible guild members outside the party then leave 1 public
            // slot.
            int publicCapacity = player.IsPVPEnabled() ? 0
                : Mathf.Max(0, guildCapacity - ReservedGuardSlots(player, _guardGuild, true));
            if (zdo.GetString(GuardPartyHash, "") != _guardParty) zdo.Set(GuardPartyHash, _guardParty);
            if (zdo.GetString(GuardGuildHash, "") != _guardGuild) zdo.Set(GuardGuildHash, _guardGuild);
            if (zdo.GetInt(GuardGuildSlotsHash, -1) != guildCapacity) zdo.Set(GuardGuildSlotsHash, guildCapacity);
            if (zdo.GetInt(GuardPublicHash, -1) != publicCapacity) zdo.Set(GuardPublicHash, publicCapacity);
            int pres = presence ? 1 : 0;
            // Each key is written only when its value differs from what was last written.
            if (guard != _pubGuard) { zdo.Set(GuardHash, guard); _pubGuard = guard; }
            if (Mathf.Abs(guardTime - _pubGuardTime) > 0.01f) { zdo.Set(GuardTimeHash, guardTime); _pubGuardTime = guardTime; }
            if (pres != _pubPresence) { zdo.Set(PresenceHash, pres); _pubPresence = pres; }
        }

        private static void SetSuspendedZdo(Player player, bool suspended)
        {
            // Skips the write when the published value already matches, so it can be called every
            // frame.
            int pub = suspended ? 1 : 0;
            if (pub == _pubSuspended) return;
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
                {
                    player.m_nview.GetZDO().Set(SuspendedHash, suspended);
                    // The guardian id is published only while suspended; other clients use it to
                    // leave this player out of reservations.
                    player.m_nview.GetZDO().Set(SuspensionGuardianHash, suspended && _suspension != null ? _suspension.Guardian : 0L);
                    _pubSuspended = pub;
                }
            }
            catch { }
        }

        private static bool PartyContains(string party, long id)
        {
            // The surrounding pipes stop partial matches, so id 12 does not match "|123|". Id 0
            // never matches.
            return id != 0 && party != null && party.Contains("|" + id.ToString(CultureInfo.InvariantCulture) + "|");
        }

        // 2 = grupo, 1 = gremio, 0 = libre; usado para ordenar prioridad y capacidad.
        private static int GuardAllianceRank(string party, string guild, long id)
        {
            // Party outranks guild; FindGuardian prefers the higher rank before distance.
            return PartyContains(party, id) ? 2 : PartyContains(guild, id) ? 1 : 0;
        }

        // Sin PvP en ambos basta; con PvP hace falta grupo o gremio. Sin confirmar, el guardián
        // local usa sus listas en caché.
        private static bool ReviveFriendly(Player caster, Player target, bool confirmNow = true)
        {
            if (caster == null || target == null) return false;
            // If neither player has PvP on, anyone may be helped.
            if (!caster.IsPVPEnabled() && !target.IsPVPEnabled()) return true;
            // Unconfirmed checks on the local guardian use the cached lists from
            // RefreshGuardAllies, which avoids querying the group system every frame.
            if (!confirmNow && caster == Player.m_localPlayer)
                return GuardAllianceRank(_guardParty, _guardGuild, target.GetPlayerID()) > 0;
            // The check is made from the local client's view of the other player. When neither
            // side is local it returns false.
            Player receiver = caster == Player.m_localPlayer ? target : target == Player.m_localPlayer ? caster : null;
            return receiver != null && (LNE_HighElfArcaneMasterySystem.IsLocalPartyMember(receiver)
                || LNE_HighElfArcaneMasterySystem.IsLocalGuildMember(receiver));
        }

        // Refresca cada 0,5 s las listas de compañeros de grupo y de gremio presentes.
        private static void RefreshGuardAllies(Player player, bool enabled, bool force = false)
        {
            // Disabled guarding clears both lists to "|" and makes the next enable refresh at
            // once.
            if (!enabled) { _guardParty = "|"; _guardGuild = "|"; _nextPartyRefresh = 0f; return; }
            // Refreshes at most every 0.5 s unless forced.
            if (!force && Time.time < _nextPartyRefresh) return;
            _nextPartyRefresh = Time.time + 0.5f;
            List<long> partyIds = new List<long>();
            List<long> guildIds = new List<long>();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == player) continue;
                long id = p.GetPlayerID();
                if (id == 0) continue;
                if (LNE_HighElfArcaneMasterySystem.IsLocalPartyMember(p) && !partyIds.Contains(id)) partyIds.Add(id);
                if (LNE_HighElfArcaneMasterySystem.IsLocalGuildMember(p) && !guildIds.Contains(id)) guildIds.Add(id);
            }
            // Sorting makes the strings identical whenever membership is the same, so Publish
            // writes only on real changes.
            partyIds.Sort();
            guildIds.Sort();
            StringBuilder p1 = new StringBuilder("|");
            foreach (long id in partyIds) p1.Append(id.ToString(CultureInfo.InvariantCulture)).Append('|');
            _guardParty = p1.ToString();
            StringBuilder p2 = new StringBuilder("|");
            foreach (long id in guildIds) p2.Append(id.ToString(CultureInfo.InvariantCulture)).Append('|');
            _guardGuild = p2.ToString();
        }

        // Cupos que quedan tras reservar los del grupo (para el gremio) y los del gremio (para el resto).
        private static int GuildGuardCapacity(Player guardian, int remaining)
        {
            // Party members in range who are still holdable reserve slots; what remains is open to
            // the guild.
            return Mathf.Max(0, remaining - ReservedGuardSlots(guardian, _guardParty, false));
        }

        private static int PublicGuardCapacity(Player guardian, int remaining)
        {
            // Public slots exist only while this guardian has PvP off.
            if (guardian.IsPVPEnabled()) return 0;
            return Mathf.Max(0, GuildGuardCapacity(guardian, remaining) - ReservedGuardSlots(guardian, _guardGuild, true));
        }

        private static int ReservedGuardSlots(Player guardian, string members, bool excludeParty)
        {
            // An empty list reserves nothing without walking the player list.
            if (members == "|") return 0;
            int reserved = 0;
            float range = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.GuardRange, 30f));
            foreach (Player p in Player.GetAllPlayers())
            {
                // Counts living members within GuardRange; with excludeParty, guild counting skips
                // players already reserved as party.
                if (p == null || p == guardian || p.IsDead() || !PartyContains(members, p.GetPlayerID())
                    || (excludeParty && PartyContains(_guardParty, p.GetPlayerID()))
                    || (p.transform.position - guardian.transform.position).sqrMagnitude > range * range
                    || p.m_nview == null || !p.m_nview.IsValid()) continue;
                long suspended = p.m_nview.GetZDO().GetLong(SuspensionGuardianHash, 0L);
                // A member suspended under another guardian is that guardian's responsibility and
                // reserves nothing here.
                if (IsSuspendedRemote(p) && suspended != 0 && suspended != guardian.GetPlayerID()) continue;
                bool cached = false;
                foreach (Fallen f in FallenAllies) if (f.Id == p.GetPlayerID()) { cached = true; break; }
                // Members already held here, or still fragile, cannot take a new slot and are
                // skipped.
                if (cached || p.m_nview.GetZDO().GetLong(FragileUntilHash, 0L) > Now()) continue;
                reserved++;
            }
            return reserved;
        }

        // Guardián con guardia publicada: primero grupo, luego gremio, luego el resto; a igualdad, el más cercano.
        private static Player FindGuardian(Player victim)
        {
            // Walks every player with published slots and an alliance that passes, ranks them
            // party 2, guild 1, other 0, and keeps the highest rank, the nearest winning ties.
            Player best = null;
            int bestRank = -1;
            float range = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.GuardRange, 30f));
            float bestDistance = range * range;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Rejected guardians from this same lethal hit are skipped so the search moves on.
                if (p == null || p == victim || p.IsDead() || RejectedGuardians.Contains(p.GetPlayerID())
                    || p.m_nview == null || !p.m_nview.IsValid()) continue;
                ZDO zdo = p.m_nview.GetZDO();
                int slots = zdo.GetInt(GuardHash, 0);
                if (slots <= 0 || !ReviveFriendly(p, victim)) continue;
                int rank = GuardAllianceRank(zdo.GetString(GuardPartyHash, "|"),
                    zdo.GetString(GuardGuildHash, "|"), victim.GetPlayerID());
                // Guild rank needs guild slots. Rank 0 needs public slots and PvP off on both
                // sides. If a slot key is missing, the total slot count is used.
                if ((rank == 1 && zdo.GetInt(GuardGuildSlotsHash, slots) <= 0)
                    || (rank == 0 && ((p.IsPVPEnabled() || victim.IsPVPEnabled() || zdo.GetInt(GuardPublicHash, slots) <= 0)))) continue;
                float d = (p.transform.position - victim.transform.position).sqrMagnitude;
                if (d <= range * range && (rank > bestRank || (rank == bestRank && d <= bestDistance)))
                { best = p; bestRank = rank; bestDistance = d; }
            }
            return best;
        }

        private static void ReceiveGuardRejection(Player local, Player sender, long targetId)
        {
            // Only a rejection aimed at the local player and sent by its current guardian is acted
            // on.
            if (local == null || targetId != local.GetPlayerID() || _suspension == null
                || _suspension.Guardian != sender.GetPlayerID()) return;
            RejectedGuardians.Add(sender.GetPlayerID());
            Player next = FindGuardian(local);
            // With no other guardian the hold ends in death; otherwise the suspension is handed
            // over to the next guardian with a fresh timer.
            if (next == null) ExpireSuspension(local);
            else { EndSuspension(local, false); BeginSuspension(local, next); }
        }

        private static void BeginSuspension(Player victim, Player guardian)
        {
            // La duración publicada por el guardián se acota antes de usarla.
            float seconds = 10f;
            // The duration published by the guardian is clamped to 3..60 s, and 10 s is used if it
            // cannot be read.
            try { seconds = Mathf.Clamp(guardian.m_nview.GetZDO().GetFloat(GuardTimeHash, 10f), 3f, 60f); } catch { }
            string name = "Draenei";
            try { name = guardian.GetPlayerName(); } catch { }
            _suspension = new Suspension { Guardian = guardian.GetPlayerID(), GuardianName = name, Until = Time.time + seconds };
            // Health is set to 1 rather than left at the lethal value; GuardPatch swallows all
            // damage while suspended.
            try { victim.SetHealth(1f); } catch { }
            if (_hold != null) UnityEngine.Object.Destroy(_hold);
            // Any previous hold component is replaced, and the ground point under the victim is
            // stored in it.
            _hold = victim.gameObject.AddComponent<LNE_DraeneiHold>();
            _hold.Position = LNE_RaceVfxKit.GroundPoint(victim.transform.position);
            _nextKneelAt = 0f;
            Kneel(victim);
            // The ZDO flag and guardian id let guardians confirm the suspension through
            // IsSuspendedRemote.
            SetSuspendedZdo(victim, true);
            ApplyEffect(victim, SuspendedEffect(), seconds);
            SetSuspendVisual(victim, true);
            // "U;guardianId;seconds" goes to every client, but only the named guardian accepts or
            // rejects it.
            Send(victim, "U;" + _suspension.Guardian.ToString(CultureInfo.InvariantCulture) + ";" + F(seconds));
            victim.Message(MessageHud.MessageType.Center, T("La Luz te sostiene: ", "The Light holds you: ") + name + T(" puede revivirte (", " can revive you (") + Mathf.CeilToInt(seconds) + " s).");
        }

        private static void UpdateSuspension(Player player)
        {
            if (_suspension == null) return;
            // Death ends the hold without a revive; expiry kills the player.
            if (player.IsDead()) { EndSuspension(player, false); return; }
            if (Time.time >= _suspension.Until) { ExpireSuspension(player); return; }
            // The kneel emote is reissued every 0.5 s in case something else ends it.
            if (Time.time >= _nextKneelAt) Kneel(player);
        }

        private static void Kneel(Player player)
        {
            _nextKneelAt = Time.time + 0.5f;
            try { if (!player.InEmote()) player.StartEmote("kneel", false); }
            catch { }
        }

        private static void ExpireSuspension(Player player)
        {
            EndSuspension(player, false);
            player.Message(MessageHud.MessageType.Center, T("La Luz se apaga...", "The Light fades..."));
            // For one second GuardPatch lets damage through, so the forced lethal hit below is not
            // caught as a new intervention.
            _dyingUntil = Time.time + 1f;
            try
            {
                HitData hit = new HitData();
                // The damage is at least 99999 and at least ten times maximum health, so it is
                // lethal whatever the health pool.
                hit.m_damage.m_damage = Mathf.Max(99999f, player.GetMaxHealth() * 10f);
                hit.m_point = player.GetCenterPoint();
                hit.m_dir = Vector3.down;
                player.Damage(hit);
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Draenei] Fin de la suspensión: " + ex.Message); }
        }

        private static void EndSuspension(Player player, bool revived)
        {
            // Returns early if already ended, so repeated calls are harmless.
            if (_suspension == null) return;
            _suspension = null;
            if (_hold != null) UnityEngine.Object.Destroy(_hold);
            _hold = null;
            try { if (player.InEmote()) player.StopEmote(); }
            catch { }
            SetSuspendedZdo(player, false);
            RemoveEffect(player, SuspendedEffect());
            SetSuspendVisual(player, false);
            SetLinkVisual(player, false);
            if (revived) LNE_DraeneiVfx.Revive(player.transform.position);
            // "V;1" or "V;0" tells guardians to drop this ally and shows a revive burst on a
            // success.
            Send(player, "V;" + (revived ? "1" : "0"));
        }

        // Revivir recibido del guardián que sostiene la suspensión.
        private static void ReceiveRevive(Player player, Player guardian, float pct, float invulnerable)
        {
            // Only the current guardian's revive counts, and only while still suspended and alive.
            if (_suspension == null || player.IsDead() || guardian == null
                || guardian.GetPlayerID() != _suspension.Guardian) return;
            // If the guardian is no longer an ally from this client's view, the hold ends in death
            // rather than a revive.
            if (!ReviveFriendly(guardian, player))
            {
                ExpireSuspension(player);
                return;
            }
            string name = _suspension.GuardianName;
            EndSuspension(player, true);
            // Health fraction is clamped to 0..1 with a floor of 1 health; immunity is clamped to
            // 0..30 s.
            try { player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * Mathf.Clamp01(pct))); }
            catch { }
            _invulnerableUntil = Time.time + Mathf.Clamp(invulnerable, 0f, 30f);
            float fragile = Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.FragileMinutes, 10f)) * 60f;
            // Fragile soul is stored in custom data so it survives relog. It blocks another hold
            // in GuardPatch and frees reserved slots through the published ZDO value.
            if (fragile > 0f) { SetData(player, FragileKey, Now() + fragile); ApplyEffect(player, FragileEffect(), fragile); }
            player.Message(MessageHud.MessageType.Center, T("¡", "") + name + T(" te devolvió a la vida!", " brought you back to life!"));
        }

        private static void OnLocalDeath(Player player)
        {
            // Local state is cleaned up on any death, even for non-Draenei players who were
            // suspended.
            if (_suspension != null) EndSuspension(player, false);
            CancelChannel(player, false);
            CancelRevive(player);
            _giftUntil = 0f;
            if (!IsDraenei(player)) return;
            int tier = GetBossTier(player);
            if (tier < MartyrUnlock) return;
            // Martyr deals holy damage around the death point, then heals through ApplyPrayer with
            // the local player skipped, because the caster is dead.
            Vector3 center = player.GetCenterPoint();
            float radius = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.MartyrRadius, 10f));
            float heal = Mathf.Clamp01(Cfg(LNE_DraeneiNaaruConfig.MartyrHeal, 0.3f)) * HealMultiplier(player);
            float damage = Power(player, Cfg(LNE_DraeneiNaaruConfig.MartyrDamage, 30f));
            foreach (Character target in CharactersNear(center, radius)) ApplyHoly(player, target, damage, center, 20f);
            ApplyPrayer(player, center, radius, heal, false, true);
            LNE_DraeneiVfx.Martyr(center, radius);
            // "M;x;y;z;radius;heal" lets other clients heal themselves and their tames, since each
            // client heals only what it owns.
            Send(player, "M;" + V(center) + ";" + F(radius) + ";" + F(heal));
        }

        // Mundo: ralentización de no-muertos en suelo consagrado, presencia heroica y
        // restauración de efectos por tiempo.
        private static void TickWorld(Player player)
        {
            // Undead are slowed every 0.5 s and only while a consecration is active. Presence and
            // timed effects are checked once per second.
            float now = Time.time;
            if (now >= _nextWorldTick)
            {
                _nextWorldTick = now + 0.5f;
                if (LNE_DraeneiConsecration.Active.Count > 0) SlowUndead();
            }
            if (now >= _nextPresenceTick)
            {
                _nextPresenceTick = now + 1f;
                UpdatePresence(player);
                RestoreTimedEffects(player);
            }
        }

        private static void SlowUndead()
        {
            // The slow is clamped to 0..0.9, so undead never stop outright.
            float slow = Mathf.Clamp(Cfg(LNE_DraeneiNaaruConfig.ConsecrationSlow, 0.35f), 0f, 0.9f);
            if (slow <= 0f) return;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            foreach (Character c in all)
            {
                if (c == null || c is Player || c.IsDead() || !IsUndead(c)) continue;
                // Only creatures this client owns are slowed, so each gets the effect once.
                try { if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue; }
                catch { continue; }
                if (!LNE_DraeneiConsecration.Inside(c.transform.position)) continue;
                // A 1 s lifetime refreshed every 0.5 s makes the slow lapse about a second after
                // the creature leaves the ground.
                ApplyEffect(c, SlowEffect(slow), 1f);
            }
        }


        private static void UpdatePresence(Player player)
        {
            if (player.IsDead()) return;
            float radius = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.PresenceRadius, 10f));
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.m_nview == null || !p.m_nview.IsValid()) continue;
                int pres = 0;
                try { pres = p.m_nview.GetZDO().GetInt(PresenceHash, 0); } catch { }
                // A presence holder with PvP on does not buff a PvP-enabled local player,
                // following Allowed.
                if (pres <= 0 || !Allowed(p, player)) continue;
                if ((p.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                ApplyEffect(player, PresenceEffect(), 2.5f);
                return; // un Draenei cercano basta
            }
        }
        // Restaura cada segundo los efectos por tiempo (Luz agotada, Alma frágil) que se hayan perdido.
        private static void RestoreTimedEffects(Player player)
        {
            if (player == null) return;
            bool draenei = IsDraenei(player);
            // Al dejar de ser Draenei no queda un marcador vivo que mantenga la penalización.
            if (!draenei) RemoveEffect(player, ExhaustedEffect());
            if (player.IsDead()) return;
            if (draenei) RestoreEffect(player, ExhaustedEffect(), LockoutRemaining(player));
            RestoreEffect(player, FragileEffect(), FragileRemaining(player));
        }

        private static void RestoreEffect(Player player, SE_Stats template, float remaining)
        {
            // Under 2 s left is not worth restoring; an effect that is already present is left
            // untouched.
            if (remaining < 2f || template == null) return;
            try
            {
                var seman = player.GetSEMan();
                if (seman != null && !seman.HaveStatusEffect(template.name.GetStableHashCode())) ApplyEffect(player, template, remaining);
            }
            catch { }
        }

        // Efectos de estado propios del sistema, creados una vez y reutilizados.
        private static SE_Stats Effect(string id, string es, string en, string tipEs, string tipEn, int glyph, Color ink)
        {
            // The first call builds the template; later calls return the cached one even if other
            // arguments differ.
            SE_Stats cached;
            if (Effects.TryGetValue(id, out cached) && cached != null) return cached;
            // Presence uses its own SE_Stats subclass; every other id uses a plain SE_Stats.
            SE_Stats effect = id == "SE_LNE_DraeneiPresence"
                ? ScriptableObject.CreateInstance<LNE_DraeneiPresenceStatus>()
                : ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = id;
            effect.m_name = T(es, en);
            effect.m_tooltip = T(tipEs, tipEn);
            effect.m_ttl = 1f;
            try
            {
                // Only the consecrated effect has an embedded icon; the others, or a failed load,
                // get a generated glyph icon.
                string icon = id == "SE_LNE_DraeneiConsecrated" ? "LNE_DraeneiConsecrationIcon_Framed.png"
                    : null;
                Sprite embedded = icon != null ? LNE_EmbeddedIconLoader.LoadSprite(icon) : null;
                effect.m_icon = embedded != null ? embedded : LNE_GlyphVfx.IconSprite(
                    LNE_GlyphTheme.Naaru, glyph, ink, IconBack, IconRim);
            }
            catch { }
            Effects[id] = effect;
            return effect;
        }

        private static SE_Stats SuspendedEffect()
        {
            return Effect("SE_LNE_DraeneiSuspended", "Suspendido en Luz", "Suspended in Light", "La Luz te sostiene entre la vida y la muerte. Un draenei puede revivirte.", "The Light holds you between life and death. A Draenei can revive you.", 4, Gold);
        }
        private static SE_Stats FragileEffect()
        {
            return Effect("SE_LNE_DraeneiFragileSoul", "Alma frágil", "Fragile soul", "Volviste de la muerte hace poco: la Luz no puede sostenerte otra vez por ahora.", "You came back from death recently: the Light cannot hold you again for now.", 7, new Color(0.62f, 0.62f, 0.75f, 1f));
        }

        private static SE_Stats ExhaustedEffect()
        {
            return Effect("SE_LNE_DraeneiExhaustedLight", "Luz agotada", "Exhausted Light", "Reviviste a un aliado: tus otras habilidades de la Luz descansan un tiempo.", "You revived an ally: your other Light abilities rest for a while.", 0, new Color(0.58f, 0.52f, 0.66f, 1f));
        }

        private static SE_Stats PresenceEffect()
        {
            SE_Stats effect = Effect("SE_LNE_DraeneiPresence", "Presencia heroica", "Heroic presence", "Un draenei cerca: recuperas aguante y vida más rápido.", "A Draenei nearby: you recover stamina and health faster.", 5, Gold);
            // Presence and slow overwrite their modifiers on every call, so config changes apply
            // without rebuilding the template.
            effect.m_staminaRegenMultiplier = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.PresenceStamina, 1.15f));
            effect.m_healthRegenMultiplier = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.PresenceHealth, 1.1f));
            return effect;
        }

        private static SE_Stats SlowEffect(float slow)
        {
            SE_Stats effect = Effect("SE_LNE_DraeneiConsecrated", "Consagrado", "Consecrated", "La luz sagrada quema y frena a los no-muertos.", "Holy light burns and slows the undead.", 6, Gold);
            effect.m_speedModifier = -slow;
            return effect;
        }

        private static void ApplyEffect(Character c, SE_Stats template, float ttl)
        {
            if (c == null || template == null) return;
            try
            {
                var seman = c.GetSEMan();
                if (seman == null) return;
                // The shared template's lifetime is set just before each add, floored at 0.1 s.
                template.m_ttl = Mathf.Max(0.1f, ttl);
                seman.AddStatusEffect(template, true, 0, 0f, 0);
            }
            catch { }
        }

        private static void RemoveEffect(Character c, SE_Stats template)
        {
            if (c == null || template == null) return;
            // Removal is by the stable hash of the template name, the same key RestoreEffect
            // checks.
            try { c.GetSEMan()?.RemoveStatusEffect(template.name.GetStableHashCode(), true); }
            catch { }
        }

        private static void EnsureRelay(Player player)
        {
            // Adds the network relay to a player once; it is called from both Awake and Update, so
            // it is present on remote players too.
            if (player != null && player.GetComponent<LNE_DraeneiRelay>() == null)
                player.gameObject.AddComponent<LNE_DraeneiRelay>();
        }

        private static void Send(Player player, string payload)
        {
            // Without a relay nothing is sent.
            LNE_DraeneiRelay relay = player != null ? player.GetComponent<LNE_DraeneiRelay>() : null;
            relay?.Send(payload);
        }

        internal static void Receive(Player sender, string payload)
        {
            // A client's own payloads are ignored here, because the local side already applied
            // them when casting.
            if (sender == null || sender == Player.m_localPlayer || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split(';');
            Player local = Player.m_localPlayer;
            // Missing fields parse to 0 and each value is clamped, so a short or odd payload stays
            // within the bounded ranges below.
            switch (parts[0])
            {
                case "g":
                    LNE_DraeneiVfx.Gift(sender.transform, Mathf.Clamp(ParseFloat(parts, 1), 0.5f, 60f));
                    break;
                case "c":
                    SetChannelVisual(sender, ParseInt(parts, 1) == 1, ParseInt(parts, 2) == 2);
                    break;
                case "P":
                {
                    Vector3 c = ParseVector(parts, 1);
                    float r = Mathf.Clamp(ParseFloat(parts, 4), 1f, 50f);
                    ApplyPrayer(sender, c, r, Mathf.Clamp01(ParseFloat(parts, 5)), ParseInt(parts, 6) == 1, false);
                    LNE_DraeneiVfx.Prayer(c, r);
                    break;
                }
                case "Z":
                {
                    Vector3 c = ParseVector(parts, 1);
                    float r = Mathf.Clamp(ParseFloat(parts, 4), 1f, 20f);
                    float d = Mathf.Clamp(ParseFloat(parts, 5), 1f, 60f);
                    // The mirrored consecration is created with its last argument false, the same
                    // flag the caster passes as true.
                    LNE_DraeneiConsecration.Create(sender, c, r, d, Mathf.Clamp01(ParseFloat(parts, 6)), ParseInt(parts, 7) == 1, Mathf.Max(0f, ParseFloat(parts, 8)), false);
                    break;
                }
                case "J":
                {
                    Vector3 c = ParseVector(parts, 1);
                    float r = Mathf.Clamp(ParseFloat(parts, 4), 0.5f, 20f);
                    // Remote judgments are spawned with 0 damage, so only the caster's copy hurts
                    // anything.
                    LNE_DraeneiJudgment.Spawn(sender, c, r, Mathf.Clamp(ParseFloat(parts, 5), 0f, 5f), 0f, false);
                    break;
                }
                case "U":
                    OnAllySuspended(sender, ParseLong(parts, 1), Mathf.Clamp(ParseFloat(parts, 2), 3f, 60f));
                    break;
                case "V":
                    OnAllyRecovered(sender, ParseInt(parts, 1) == 1);
                    break;
                case "R":
                    // Only the player whose id is named accepts the revive.
                    if (local != null && ParseLong(parts, 1) == local.GetPlayerID())
                        ReceiveRevive(local, sender, ParseFloat(parts, 2), ParseFloat(parts, 3));
                    break;
                case "X":
                    ReceiveGuardRejection(local, sender, ParseLong(parts, 1));
                    break;
                case "W":
                    OnReviveLink(sender, ParseLong(parts, 1), ParseInt(parts, 2) == 1);
                    break;
                case "Q":
                    LNE_DraeneiVfx.MassRevive(ParseVector(parts, 1), Mathf.Clamp(ParseFloat(parts, 4), 1f, 100f));
                    break;
                case "M":
                {
                    Vector3 c = ParseVector(parts, 1);
                    float r = Mathf.Clamp(ParseFloat(parts, 4), 1f, 50f);
                    ApplyPrayer(sender, c, r, Mathf.Clamp01(ParseFloat(parts, 5)), false, false);
                    LNE_DraeneiVfx.Martyr(c, r);
                    break;
                }
            }
        }

        private static void OnAllySuspended(Player sender, long guardianId, float seconds)
        {
            SetSuspendVisual(sender, true);
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || !IsDraenei(local) || guardianId != local.GetPlayerID()) return;
            int tier = GetBossTier(local);
            // A repeat suspension message from an ally already tracked is ignored.
            foreach (Fallen existing in FallenAllies) if (existing.Id == sender.GetPlayerID()) return;
            // Revalida cupo, alcance y alianza; si no cabe, rechaza al caído para que busque otro guardián.
            RefreshGuardAllies(local, true, true);
            int capacity = GuardCapacity(local, tier);
            int rank = GuardAllianceRank(_guardParty, _guardGuild, sender.GetPlayerID());
            float range = Mathf.Max(1f, Cfg(LNE_DraeneiNaaruConfig.GuardRange, 30f));
            // Rejection covers no capacity, a dead sender, being out of range, no guild slots for
            // a guild member, and for others PvP or no public slots.
            if (capacity <= 0 || sender.IsDead()
                || (sender.transform.position - local.transform.position).sqrMagnitude > range * range
                || (rank == 1 && GuildGuardCapacity(local, capacity) <= 0)
                || (rank == 0 && (sender.IsPVPEnabled() || PublicGuardCapacity(local, capacity) <= 0)))
            {
                Send(local, "X;" + sender.GetPlayerID().ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (_windowUntil <= 0f)
            {
                // The first suspension opens a window of suspension time plus 10 s, for example 12
                // + 10 = 22 s. Later ones only extend it to at least their time plus 2 s.
                _windowUntil = Time.time + seconds + 10f;
                _windowCount = 0;
                _windowRevived = 0;
                _interventionCooldownPending = false;
            }
            else
            {
                _windowUntil = Mathf.Max(_windowUntil, Time.time + seconds + 2f);
            }
            _windowCount++;
            // Any stale entry for the same player is removed before the new one is added.
            FallenAllies.RemoveAll(f => f.Player == sender);
            string name = "?";
            try { name = sender.GetPlayerName(); } catch { }
            FallenAllies.Add(new Fallen { Player = sender, Id = sender.GetPlayerID(), Name = name,
                Until = Time.time + seconds, Since = Time.time });
            // Republishing right away lowers the advertised slots before another victim can pick
            // this guardian.
            Publish(local, GuardCapacity(local, tier), SuspendTime(tier), tier >= PresenceUnlock);
            // The hint matches what the tier allows: mass revive, remote revive, or touch only.
            string key = tier >= MassUnlock ? T("mantén ", "hold ") + ReviveKey + T(" (o ", " (or ") + NaaruKey + T(" para todos)", " for everyone)")
                : tier >= RemoteUnlock ? T("mantén ", "hold ") + ReviveKey + T(" a menos de ", " within ") + N(RemoteRange) + " m"
                : T("acércate y mantén ", "get close and hold ") + ReviveKey;
            local.Message(MessageHud.MessageType.Center, T("¡", "") + name + T(" cayó! La Luz lo sostiene ", " fell! The Light holds them for ") + Mathf.CeilToInt(seconds) + " s: " + key + ".");
        }

        private static void OnAllyRecovered(Player sender, bool revived)
        {
            // Clears the visuals and the local link if this guardian was reviving that ally.
            SetSuspendVisual(sender, false);
            SetLinkVisual(sender, false);
            if (revived) LNE_DraeneiVfx.Revive(sender.transform.position);
            FallenAllies.RemoveAll(f => f.Player == sender);
            if (_reviving != null && _reviving.Player == sender) _reviving = null;
        }

        // Enlace visual del revivir; avisa al jugador suspendido de quién lo está reviviendo.
        private static void OnReviveLink(Player sender, long targetId, bool on)
        {
            // The target is found by player id among loaded players; an unknown id does nothing.
            Player target = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == targetId) { target = p; break; }
            }
            if (target == null) return;
            SetLinkVisual(target, on);
            // Only the suspended local player gets the "is reviving you" notice.
            if (on && target == Player.m_localPlayer && _suspension != null)
            {
                string senderName = "?";
                try { senderName = sender.GetPlayerName(); } catch { }
                target.Message(MessageHud.MessageType.TopLeft, senderName + T(" te está reviviendo...", " is reviving you..."));
            }
        }

        private static void SetVisual(Dictionary<Player, GameObject> map, Player player, GameObject visual, float fade)
        {
            // Without a player the new visual is destroyed immediately so it cannot be orphaned.
            if (player == null)
            {
                if (visual != null) UnityEngine.Object.Destroy(visual);
                return;
            }
            GameObject old;
            // The old visual fades out before the map points at the new one or drops the entry.
            if (map.TryGetValue(player, out old) && old != null) LNE_GlyphVfx.SoftRelease(old, fade);
            if (visual != null) map[player] = visual; else map.Remove(player);
        }
        private static readonly Dictionary<Player, GameObject> SuspendVisuals = new Dictionary<Player, GameObject>();
        private static readonly Dictionary<Player, GameObject> ChannelVisuals = new Dictionary<Player, GameObject>();
        private static readonly Dictionary<Player, GameObject> LinkVisuals = new Dictionary<Player, GameObject>();

        private static void SetSuspendVisual(Player player, bool on)
        {
            if (player == null) return;
            // Toggles only on a real change, so repeated "on" messages do not stack visuals.
            GameObject current; bool exists = SuspendVisuals.TryGetValue(player, out current) && current != null;
            if (on == exists) return;
            SetVisual(SuspendVisuals, player, on ? LNE_DraeneiVfx.Suspension(player.transform) : null, 1.2f);
        }
        private static void SetChannelVisual(Player player, bool on, bool mass)
        {
            if (player == null) return;
            // Always replaces, so each channel start restarts the visual.
            SetVisual(ChannelVisuals, player, on ? LNE_DraeneiVfx.Channel(player.transform, mass) : null, 0.5f);
        }
        private static void SetLinkVisual(Player player, bool on)
        {
            if (player == null) return;
            GameObject current; bool exists = LinkVisuals.TryGetValue(player, out current) && current != null;
            if (on == exists) return;
            SetVisual(LinkVisuals, player, on ? LNE_DraeneiVfx.Link(player.transform) : null, 0.5f);
        }

        private static void ClearVisuals(Player player)
        {
            // Entries are dropped without releasing the objects.
            SuspendVisuals.Remove(player);
            ChannelVisuals.Remove(player);
            LinkVisuals.Remove(player);
        }

        /// <summary>
        /// F and V use the invariant culture with three decimals, matching ParseFloat; a vector
        /// takes three fields. N gives one decimal for display.
        /// </summary>
        private static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return F(v.x) + ";" + F(v.y) + ";" + F(v.z); }
        private static string N(float value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }

        private static int ParseInt(string[] parts, int index)
        {
            int value;
            // An index past the end or unparsable text gives 0.
            return index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static long ParseLong(string[] parts, int index)
        {
            long value;
            return index < parts.Length && long.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static float ParseFloat(string[] parts, int index)
        {
            float value;
            // NaN and infinities are rejected as 0, so clamps downstream get finite input.
            if (index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value)) return value;
            return 0f;
        }

        private static Vector3 ParseVector(string[] parts, int index)
        {
            return new Vector3(ParseFloat(parts, index), ParseFloat(parts, index + 1), ParseFloat(parts, index + 2));
        }

        private static string Clock(float seconds)
        {
            // Rounds up. 59 shows "59 s", 125 shows "2:05".
            int total = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            if (total < 60) return total + " s";
            return (total / 60) + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Textura de relleno de la barra de Luz: ámbar hacia blanco con ondas violetas.
        private static Sprite LightFill()
        {
            // The 128×16 fill texture is built once: the brightness peaks along the middle row,
            // with thin diagonal violet ridges from a sine raised to the 8th power.
            if (_lightSprite != null) return _lightSprite;
            Texture2D texture = new Texture2D(128, 16, TextureFormat.RGBA32, false) { name = "LNE_DraeneiLightFill" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float edge = 1f - Mathf.Abs((y + 0.5f) / 16f * 2f - 1f);
                    float wave = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(x * 0.23f - y * 0.6f), 8f);
                    Color baseColor = Color.Lerp(new Color(0.55f, 0.38f, 0.12f), new Color(1f, 0.93f, 0.7f), Mathf.Clamp01(edge * 0.9f));
                    pixels[y * 128 + x] = Color.Lerp(baseColor, new Color(0.8f, 0.7f, 1f), wave * 0.35f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            // Pixels-per-unit is LightMax, which is 100.
            _lightSprite = Sprite.Create(texture, new Rect(0, 0, 128, 16), new Vector2(0.5f, 0.5f), LightMax);
            UnityEngine.Object.DontDestroyOnLoad(_lightSprite);
            return _lightSprite;
        }

        private static Sprite Icon(int glyph)
        {
            string icon;
            // Glyph numbers map to embedded framed PNGs; unmapped glyphs or failed loads use a
            // generated Gold glyph icon.
            switch (glyph)
            {
                case 1: icon = "LNE_DraeneiGiftIcon_Framed.png"; break;
                case 3: icon = "LNE_DraeneiPrayerIcon_Framed.png"; break;
                case 6: icon = "LNE_DraeneiConsecrationIcon_Framed.png"; break;
                case 2: icon = "LNE_DraeneiJudgmentIcon_Framed.png"; break;
                case 7: icon = "LNE_DraeneiInterventionIcon_Framed.png"; break;
                default: icon = null; break;
            }
            Sprite embedded = icon != null ? LNE_EmbeddedIconLoader.LoadSprite(icon) : null;
            return embedded != null ? embedded : LNE_GlyphVfx.IconSprite(
                LNE_GlyphTheme.Naaru, glyph, Gold, IconBack, IconRim);
        }

        private static void StyleLightTrack(Image image)
        {
            image.raycastTarget = false;
            image.sprite = LNE_EmbeddedIconLoader.LoadSprite("LNE_DraeneiBarFrame.png");
            // The frame sprite shows untinted; without it a dark solid colour stands in.
            image.color = image.sprite != null
                ? Color.white : new Color(0.08f, 0.05f, 0.14f, 0.95f);
        }
        private static void EnsureHud()
        {
            // Built once under the game HUD and only when it exists; it stays hidden until
            // UpdateHud shows it.
            if (_hud != null || Hud.instance == null) return;
            _hud = new GameObject("LNE_DraeneiNaaruHUD");
            _hud.transform.SetParent(Hud.instance.transform, false);
            RectTransform rect = _hud.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(620f, 78f);
            rect.anchoredPosition = new Vector2(0f, 150f);

            GameObject panel = HudRect(_hud.transform, "Panel", Vector2.zero, new Vector2(620f, 78f));
            Image background = panel.AddComponent<Image>();
            background.raycastTarget = false;
            background.color = new Color(0.05f, 0.035f, 0.09f, 0.9f);
            Outline edge = panel.AddComponent<Outline>();
            edge.effectColor = new Color(0.85f, 0.7f, 0.4f, 0.6f);
            edge.effectDistance = new Vector2(1f, -1f);
            _tierText = HudText(panel.transform, "Tier", new Vector2(-150f, 57f), new Vector2(260f, 14f), 11, new Color(1f, 0.85f, 0.55f, 1f));
            _lightText = HudText(panel.transform, "Light", new Vector2(-150f, 39f), new Vector2(260f, 16f), 13, new Color(1f, 0.96f, 0.86f, 1f));

            GameObject bar = HudRect(panel.transform, "LightTrack", new Vector2(-150f, 14f), new Vector2(262f, 22f));
            Image barBack = bar.AddComponent<Image>();
            StyleLightTrack(barBack);
            // The mask trims the fill inside a 2-pixel border. The fill is left-anchored, so
            // moving anchorMax.x from 0 to 1 grows it.
            GameObject clip = HudStretch(bar.transform, "LightFillClip", new Vector2(2f, 2f), new Vector2(-2f, -2f));
            clip.AddComponent<RectMask2D>();
            GameObject fillGo = HudStretch(clip.transform, "LightFill", Vector2.zero, Vector2.zero);
            _lightFillRect = fillGo.GetComponent<RectTransform>();
            _lightFillRect.anchorMin = new Vector2(0f, 0f);
            _lightFillRect.anchorMax = new Vector2(0f, 1f);
            _lightFillRect.pivot = new Vector2(0f, 0.5f);
            _lightFillRect.offsetMin = Vector2.zero;
            _lightFillRect.offsetMax = Vector2.zero;
            _lightFill = fillGo.AddComponent<Image>();
            _lightFill.raycastTarget = false;
            _lightFill.sprite = LightFill();
            _lightFill.color = Color.white;
            _statusText = HudText(panel.transform, "Status", new Vector2(-150f, 0f), new Vector2(260f, 12f), 10, new Color(0.9f, 0.86f, 1f, 1f));

            // Five slots spaced 60 units apart. Their key labels are read now, so a key rebind
            // shows here only after the HUD is rebuilt.
            HudSlot(panel.transform, "Gift", new Vector2(40f, 13f), Icon(1), NaaruKey.ToString(), out _iconGift, out _stateGift);
            HudSlot(panel.transform, "Prayer", new Vector2(100f, 13f), Icon(3), NaaruKey + "+", out _iconPrayer, out _statePrayer);
            HudSlot(panel.transform, "Consecration", new Vector2(160f, 13f), Icon(6), ConsKey.ToString(), out _iconCons, out _stateCons);
            HudSlot(panel.transform, "Judgment", new Vector2(220f, 13f), Icon(2), ConsKey + "+", out _iconJudgment, out _stateJudgment);
            HudSlot(panel.transform, "Intervention", new Vector2(280f, 13f), Icon(7), ReviveKey.ToString(), out _iconIntervention, out _stateIntervention);
            LNE_CompactRaceHud.Configure(_hud, "Draenei");
            _hud.SetActive(false);
        }

        private static void UpdateHud(Player player, bool alive)
        {
            // Updates at most ten times a second.
            if (_hud == null || player == null || Time.time < _nextHud) return;
            _nextHud = Time.time + 0.1f;
            bool show = alive && (LNE_DraeneiNaaruConfig.ShowHud == null || LNE_DraeneiNaaruConfig.ShowHud.Value);
            if (_hud.activeSelf != show) _hud.SetActive(show);
            if (!show) return;

            int tier = GetBossTier(player);
            float fill = Mathf.Clamp01(_light / LightMax);
            if (_lightFillRect != null) _lightFillRect.anchorMax = new Vector2(fill, 1f);
            if (_lightFill != null)
            {
                Color c = Color.Lerp(new Color(0.72f, 0.62f, 0.52f, 0.95f), Color.white, fill);
                // At full Light the fill gently pulses toward a warm white.
                if (fill >= 0.999f) c = Color.Lerp(c, new Color(1f, 0.95f, 0.8f, 1f), Mathf.PingPong(Time.time * 2f, 1f) * 0.3f);
                _lightFill.color = c;
            }
            SetText(_lightText, T("LUZ  ", "LIGHT  ") + Mathf.FloorToInt(_light) + " / " + LightMax);
            // The tier is shown from 1 to 9.
            SetText(_tierText, T("BENDICIÓN DE LA LUZ · NIVEL ", "LIGHT BLESSING · TIER ") + (tier + 1)
                + "\n" + T("Curación: x", "Healing: x") + HealMultiplier(player).ToString("0.##", CultureInfo.InvariantCulture)
                + T(" · Daño sagrado: x", " · Holy damage: x")
                + LNE_RaceProgression.AbilityPower(tier).ToString("0.##", CultureInfo.InvariantCulture));

            string statusKey;
            float lockout = LockoutRemaining(player);
            // Status priority: fallen ally, lockout, active gift, then the regeneration rate and
            // ally count.
            Fallen fallenNow = Nearest(player, 9999f);
            if (fallenNow != null) statusKey = T("ALIADO CAÍDO: ", "FALLEN ALLY: ") + fallenNow.Name + " · " + Mathf.CeilToInt(Mathf.Max(0f, fallenNow.Until - Time.time)) + " s [" + ReviveKey + "]";
            else if (lockout > 0f) statusKey = T("LUZ AGOTADA · ", "EXHAUSTED LIGHT · ") + Clock(lockout);
            else if (_giftUntil > Time.time) statusKey = T("DON DE LA LUZ · ", "GIFT OF THE LIGHT · ") + Mathf.CeilToInt(_giftUntil - Time.time) + " s";
            else
            {
                float rate = Mathf.Max(0f, Cfg(LNE_DraeneiNaaruConfig.LightRegen, 1f)) + _allyLight;
                statusKey = "+" + rate.ToString("0.#", CultureInfo.InvariantCulture) + T(" LUZ/s", " LIGHT/s");
                if (_nearAllies > 0) statusKey += " · " + _nearAllies + T(_nearAllies == 1 ? " ALIADO" : " ALIADOS", _nearAllies == 1 ? " ALLY" : " ALLIES");
            }
            SetText(_statusText, statusKey);

            bool exhausted = lockout > 0f;
            SetText(_stateGift, NaaruKey + "\n" + (exhausted ? T("AGOTADA", "EXHAUSTED") : Cooldown(_giftReadyAt)));
            SetAlpha(_iconGift, exhausted ? 0.35f : Time.time >= _giftReadyAt && _light >= GiftCost ? 1f : 0.55f);
            bool hasPrayer = tier >= PrayerUnlock;
            SetText(_statePrayer, NaaruKey + T(" MANT", " HOLD") + "\n" + (!hasPrayer ? T("BLOQ", "LOCK") : exhausted ? T("AGOTADA", "EXHAUSTED") : Cooldown(_prayerReadyAt)));
            SetAlpha(_iconPrayer, !hasPrayer ? 0.28f : exhausted ? 0.35f : Time.time >= _prayerReadyAt && _light >= PrayerCost ? 1f : 0.55f);
            bool hasCons = tier >= ConsUnlock;
            SetText(_stateCons, ConsKey + "\n" + (!hasCons ? T("BLOQ", "LOCK") : exhausted ? T("AGOTADA", "EXHAUSTED") : Cooldown(_consReadyAt)));
            SetAlpha(_iconCons, !hasCons ? 0.28f : exhausted ? 0.35f : Time.time >= _consReadyAt && _light >= ConsCost ? 1f : 0.55f);
            bool hasJudgment = tier >= JudgmentUnlock;
            SetText(_stateJudgment, ConsKey + T(" MANT", " HOLD") + "\n" + (!hasJudgment ? T("BLOQ", "LOCK") : exhausted ? T("AGOTADA", "EXHAUSTED") : Cooldown(_judgmentReadyAt)));
            SetAlpha(_iconJudgment, !hasJudgment ? 0.28f : exhausted ? 0.35f : Time.time >= _judgmentReadyAt && _light >= JudgmentCost ? 1f : 0.55f);
            bool hasRevive = tier >= ReviveUnlock;
            float intervention = InterventionRemaining(player);
            int guard = GuardCapacity(player, tier);
            // Intervention shows locked, the cooldown clock, ready with free slots, or full when
            // the window has no slots left.
            string interventionState = !hasRevive ? T("BLOQ", "LOCK") : intervention > 0f ? Clock(intervention) : guard > 0 ? T("LISTA x", "READY x") + guard : T("LLENA", "FULL");
            SetText(_stateIntervention, ReviveKey + "\n" + interventionState);
            // The icon pulses while an ally waits to be revived.
            SetAlpha(_iconIntervention, !hasRevive ? 0.28f : fallenNow != null ? 0.6f + 0.4f * Mathf.PingPong(Time.time * 3f, 1f) : intervention > 0f ? 0.55f : 1f);
        }

        private static string Cooldown(float readyAt)
        {
            // Anything under 0.05 s already reads as ready.
            float left = readyAt - Time.time;
            return left > 0.05f ? Mathf.CeilToInt(left) + "s" : T("LISTO", "READY");
        }

        private static void WarnHud(Exception ex)
        {
            if (_hudWarned) return;
            _hudWarned = true;
            UnityEngine.Debug.LogWarning("[LNE Draenei] HUD: " + ex.Message);
        }

        private static void SafeCastBar(Player player)
        {
            // Cast bar errors go to the same one-time warning as the HUD.
            try { UpdateCastBar(player); }
            catch (Exception ex) { WarnHud(ex); }
        }

        private static void UpdateCastBar(Player player)
        {
            // -1 means nothing to show. A channel wins over a revive, and the percentage uses
            // LightMax as 100.
            float fill = -1f;
            string label = null;
            if (_channelKind != 0)
            {
                fill = (Time.time - _channelStart) / ChannelLength(_channelKind);
                label = _channelKind == 2 ? T("RESURRECCIÓN EN MASA", "MASS RESURRECTION") : T("ORACIÓN DE SANACIÓN", "HEALING PRAYER");
            }
            else if (_reviving != null && player != null)
            {
                float hold = GetBossTier(player) >= RemoteUnlock ? RemoteHold : TouchHold;
                fill = (Time.time - _reviveStart) / hold;
                label = T("REVIVIENDO A ", "REVIVING ") + _reviving.Name;
            }

            // The bar is shown only while the HUD itself is visible.
            bool show = fill >= 0f && _hud != null && _hud.activeInHierarchy;
            if (!show)
            {
                if (_castBar != null && _castBar.activeSelf) _castBar.SetActive(false);
                return;
            }
            EnsureCastBar();
            if (_castBar == null) return;
            if (!_castBar.activeSelf) _castBar.SetActive(true);
            float clamped = Mathf.Clamp01(fill);
            _castFill.anchorMax = new Vector2(clamped, 1f);
            _castFillImage.color = Color.Lerp(new Color(0.8f, 0.7f, 0.55f, 0.95f), Color.white, clamped);
            SetText(_castText, label + "  " + Mathf.RoundToInt(clamped * LightMax) + "%");
        }

        private static void EnsureCastBar()
        {
            // Built lazily under the HUD and hidden until a channel or revive needs it.
            if (_castBar != null || _hud == null) return;
            _castBar = new GameObject("LNE_DraeneiCastBar");
            _castBar.transform.SetParent(_hud.transform, false);
            RectTransform rect = _castBar.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 6f);
            rect.sizeDelta = new Vector2(CastBarWidth, 40f);

            Image back = _castBar.AddComponent<Image>();
            StyleLightTrack(back);
            GameObject clip = HudStretch(_castBar.transform, "CastFillClip",
                new Vector2(22f, 16f), new Vector2(-22f, -16f));
            clip.AddComponent<RectMask2D>();
            GameObject fillGo = HudStretch(clip.transform, "Fill", Vector2.zero, Vector2.zero);
            _castFill = fillGo.GetComponent<RectTransform>();
            _castFill.anchorMin = Vector2.zero;
            _castFill.anchorMax = new Vector2(0f, 1f);
            _castFill.pivot = new Vector2(0f, 0.5f);
            _castFill.offsetMin = _castFill.offsetMax = Vector2.zero;
            _castFillImage = fillGo.AddComponent<Image>();
            _castFillImage.raycastTarget = false;
            _castFillImage.sprite = LightFill();
            _castFillImage.color = Color.white;

            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(_castBar.transform, false);
            RectTransform textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text rect's offsets place the label band just above the bar.
            textRect.offsetMin = new Vector2(-40f, 40f);
            textRect.offsetMax = new Vector2(40f, 16f);
            _castText = textGo.AddComponent<Text>();
            _castText.raycastTarget = false;
            _castText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _castText.fontSize = 10;
            _castText.fontStyle = FontStyle.Bold;
            _castText.alignment = TextAnchor.MiddleCenter;
            _castText.color = new Color(1f, 0.96f, 0.88f, 1f);
            Outline textOutline = textGo.AddComponent<Outline>();
            textOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            textOutline.effectDistance = new Vector2(1f, -1f);

            _castBar.SetActive(false);
        }

        private static GameObject HudRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            // Anchored at bottom-centre, so positions are offsets from the parent's bottom middle.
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

        private static GameObject HudStretch(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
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

        private static Text HudText(Transform parent, string name, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            GameObject go = HudRect(parent, name, position, size);
            Text text = go.AddComponent<Text>();
            text.raycastTarget = false;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        private static void HudSlot(Transform parent, string name, Vector2 position, Sprite sprite,
            string key, out Image icon, out Text state)
        {
            GameObject go = HudRect(parent, name, position, new Vector2(56f, 52f));
            Image background = go.AddComponent<Image>();
            background.raycastTarget = false;
            background.color = new Color(0.04f, 0.03f, 0.08f, 0.16f);
            GameObject iconGo = HudRect(go.transform, "Icon", new Vector2(0f, 12f), new Vector2(40f, 38f));
            icon = iconGo.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.sprite = sprite;
            state = HudText(go.transform, "State", Vector2.zero, new Vector2(56f, 18f), 9, new Color(1f, 0.95f, 0.86f, 0.98f));
            state.text = key + "\n" + T("LISTO", "READY");
        }

        private static void SetText(Text text, string value)
        {
            // Writes only on change, which avoids rebuilding the text mesh every refresh.
            if (text != null && text.text != value) text.text = value;
        }

        private static void SetAlpha(Image image, float alpha)
        {
            // Changes only the alpha and keeps the tint.
            if (image == null) return;
            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }

        // Entrada de juego bloqueada por el panel de raza, el chat, menús, consola,
        // inventario o mapa.
        private static bool GameplayInputBlocked()
        {
            // Each check has its own try, so one UI system failing does not skip the others.
            try { if (LNE_RacePanelGameplayInputBlock.BlocksGameplay) return true; }
            catch { }
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; }
            catch { }
            try
            {
                if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return true;
            }
            catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; }
            catch { }
            try { if (Minimap.IsOpen()) return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// Picks the Spanish or English text through LNE_Localization.
        /// </summary>
        private static string T(string spanish, string english) { return LNE_Localization.Select(spanish, english); }

        private static string Rich(string value, string color) { return "<color=" + color + ">" + value + "</color>"; }
        private static string Value(string value) { return Rich(value, "#FFD27A"); }
        private static string Good(string value) { return Rich(value, "#FFF0B8"); }
        private static string Section(string value) { return "<b>" + Rich(value, "#C9A0FF") + "</b>"; }
        /// <summary>
        /// Turns a fraction into a rounded percent, so 0.26 shows as "26%".
        /// </summary>
        private static string Pct(float value) { return Mathf.RoundToInt(value * LightMax) + "%"; }

        internal static string Guide(Player player)
        {
            // Builds the compendium text from live values. For abilities not yet unlocked, the
            // Max(tier, unlock) calls show values as of the unlock tier.
            int tier = GetBossTier(player);
            int defeated = 0;
            for (int i = 0; i < BossTokens.Length; i++) { if (HasBoss(player, i)) defeated++; }
            StringBuilder text = new StringBuilder(5200);
            text.AppendLine("<b>" + Rich(T("BENDICIÓN DE LA LUZ", "LIGHT BLESSING"), "#FFD27A") + "</b>");
            text.AppendLine(Rich(T(
                "La Luz guio a tu pueblo a través del exilio. Su bendición vive en ti: sana a los tuyos, quema a los muertos que caminan y, cuando todo parece perdido, sostiene a tus aliados al borde de la muerte.",
                "The Light guided your people through exile. Its blessing lives in you: it mends your kin, burns the walking dead and, when all seems lost, holds your allies at the edge of death."), "#E6DCF5"));
            text.AppendLine(T("Nivel de la bendición", "Blessing tier") + ": " + Value((tier + 1) + " / 9") + " | "
                + T("Jefes personales", "Personal bosses") + ": " + Value(defeated + " / 8") + " | "
                + T("Curación", "Healing") + ": " + Value("x" + HealMultiplier(player).ToString("0.##", CultureInfo.InvariantCulture)) + " | "
                + T("Daño sagrado", "Holy damage") + ": " + Value("x" + LNE_RaceProgression.AbilityPower(tier).ToString("0.##", CultureInfo.InvariantCulture)));
            text.AppendLine(T("Las curas son un % de la vida máxima de cada uno y suben con tu Magia de sangre (hasta ", "Heals are a % of each target's maximum health and grow with your Blood Magic (up to ") + Value("+" + Pct(Cfg(LNE_DraeneiNaaruConfig.HealSkillBonus, 0.4f)))
                + T(" al nivel 100). El daño sagrado sube con Magia elemental.", " at level 100). Holy damage grows with Elemental Magic."));
            text.AppendLine();

            text.AppendLine(Section(T("LUZ", "LIGHT")) + " " + Value(Mathf.FloorToInt(_light) + " / " + LightMax));
            text.AppendLine("• " + T("Se llena sola: ", "It refills by itself: ") + Value("+" + N(Cfg(LNE_DraeneiNaaruConfig.LightRegen, 1f)) + "/s")
                + T(", más ", ", plus ") + Value("+" + N(Cfg(LNE_DraeneiNaaruConfig.LightPerAlly, 0.35f)) + "/s")
                + T(" por cada aliado a ", " per ally within ") + N(AllyLightRange) + T(" m (hasta 3) y ", " m (up to 3) and ")
                + Value("+" + N(Cfg(LNE_DraeneiNaaruConfig.LightPerUndeadHit, 3f)))
                + T(" por golpe a un no-muerto.", " per hit on an undead."));
            text.AppendLine();

            text.AppendLine(Section(T("BENDECIDO POR LA LUZ (pasiva)", "BLESSED BY THE LIGHT (passive)")));
            text.AppendLine("• " + T("Todos tus ataques hacen ", "All your attacks deal ") + Value("+" + Pct(UndeadBonus(tier))) + T(" de daño a los no-muertos (draugr, esqueletos, fantasmas, Tuétano, Charred...).", " damage to the undead (draugr, skeletons, ghosts, Bonemass, Charred...)."));
            text.AppendLine();

            text.AppendLine(Section(T("DON DE LA LUZ", "GIFT OF THE LIGHT")) + " " + Rich("[" + NaaruKey + "]", "#FFE08A"));
            text.AppendLine("• " + T("Tocar: te curas ", "Tap: you heal ") + Value(Pct(GiftHeal(tier) * HealMultiplier(player))) + T(" de tu vida máxima en ", " of your maximum health over ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.GiftDuration, 6f)) + " s")
                + " | " + T("Luz", "Light") + ": " + Value(N(GiftCost)) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(GiftCooldown(tier)) + " s"));
            text.AppendLine();

            AppendUpgrade(text, tier, ConsUnlock, T("CONSAGRACIÓN", "CONSECRATION") + " " + Rich("[" + ConsKey + "]", "#FFE08A"),
                T("Tocar: santificas el suelo bajo tus pies, ", "Tap: you sanctify the ground under your feet, ") + Value(N(ConsRadius(tier)) + " m")
                + T(" durante ", " for ") + Value(N(ConsDuration(tier)) + " s") + T(". Daña ", ". Deals ") + Value(N(Power(player, Cfg(LNE_DraeneiNaaruConfig.ConsecrationDamage, 4f))) + "/s") + T(" a los enemigos (el doble y como espíritu a los no-muertos, que además van ", " to enemies (double, as spirit, to the undead, who are also slowed ") + Value(Pct(Cfg(LNE_DraeneiNaaruConfig.ConsecrationSlow, 0.35f))) + T(" más lentos) y cura a los aliados dentro ", ") and heals allies inside ")
                + Value(Pct(Cfg(LNE_DraeneiNaaruConfig.ConsecrationHeal, 0.015f) * HealMultiplier(player)) + "/s") + ". "
                + T("Luz", "Light") + ": " + Value(N(ConsCost)) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(ConsCooldown(tier)) + " s") + ".");
            AppendUpgrade(text, tier, PrayerUnlock, T("ORACIÓN DE SANACIÓN", "HEALING PRAYER") + " " + Rich("[" + NaaruKey + T(" mantener]", " hold]"), "#FFE08A"), T("Rezas ", "You pray for ") + Value(N(ChannelLength(1)) + " s") + T(" y curas a todos los aliados a ", " and heal every ally within ") + Value(N(PrayerRadius(tier)) + " m") + T(" (también a ti y a tus animales) un ", " (you and your tamed animals too) by ")
                + Value(Pct(PrayerHeal(Mathf.Max(tier, PrayerUnlock)) * HealMultiplier(player))) + T(" de su vida máxima. Soltar antes la interrumpe sin costo. Luz: ", " of their maximum health. Releasing early interrupts it at no cost. Light: ") + Value(N(PrayerCost)) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(PrayerCooldown(Mathf.Max(tier, PrayerUnlock))) + " s") + ".");
            AppendUpgrade(text, tier, PurifyUnlock, T("PURIFICAR", "PURIFY"),
                T("La Oración y la Consagración quitan veneno, quemadura, escarcha, alquitrán, humo, espíritu y electricidad.", "The Prayer and Consecration remove poison, burning, frost, tar, smoke, spirit and shock."));
            AppendUpgrade(text, tier, JudgmentUnlock, T("JUICIO DE LA LUZ", "JUDGMENT OF THE LIGHT") + " " + Rich("[" + ConsKey + T(" mantener]", " hold]"), "#FFE08A"),
                T("Marcas el suelo donde miras (hasta 22 m) y ", "You mark the ground where you look (up to 22 m) and ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.JudgmentDelay, 1f)) + " s")
                + T(" después cae un pilar de luz: ", " later a pillar of light falls: ") + Value(N(Power(player, Cfg(LNE_DraeneiNaaruConfig.JudgmentDamage, 25f)))) + T(" de daño en ", " damage within ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.JudgmentRadius, 3.5f)) + " m")
                + T(" (el doble a no-muertos). Luz: ", " (double to the undead). Light: ") + Value(N(JudgmentCost)) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DraeneiNaaruConfig.JudgmentCooldown, 20f)) + " s") + ".");
            int maxT = Mathf.Max(tier, ReviveUnlock);
            string intervention = T("Si un aliado a ", "If an ally within ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.GuardRange, 30f)) + " m") + T(" recibe un golpe mortal, no muere: queda suspendido en Luz ", " takes a lethal hit, they do not die: they are suspended in Light for ") + Value(N(SuspendTime(maxT)) + " s")
                + T(". Revívelo manteniendo ", ". Revive them by holding ") + Rich("[" + ReviveKey + "]", "#FFE08A") + " " + (tier >= RemoteUnlock ? T("a menos de ", "within ") + Value(N(RemoteRange) + " m") + " (" + N(RemoteHold) + " s)" : T("a su lado", "next to them") + " (" + N(TouchHold) + " s)")
                + T(": vuelve con ", ": they return with ") + Value(Pct(ReviveHealth(maxT))) + T(" de vida y ", " health and ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.ReviveInvulnerable, 3f)) + " s")
                + T(" de inmunidad. Aliados por intervención: ", " of immunity. Allies per intervention: ") + Value(ReviveAllies(maxT).ToString(CultureInfo.InvariantCulture)) + ".";
            intervention += " " + T("Prioridad: tu grupo, tu gremio y luego otros jugadores. Grupo y gremio pueden recibir ayuda con PvP activo; para los demás ambos deben tener PvP desactivado. No se activa ante golpes mortales de otros jugadores.", "Priority: your party, your guild, then other players. Party and guild allies can receive help with PvP enabled; other players require PvP off on both sides. Lethal hits from other players do not trigger Intervention.");
            intervention += "\n• " + Rich(T("El precio", "The price"), "#FF9A9A") + ": " + T("al revivir, tus otras habilidades quedan agotadas ", "after reviving, your other abilities are exhausted for ") + Value(N(LockoutMinutes(maxT)) + " min")
                + T(" y la intervención recarga ", " and the intervention recharges for ") + Value(N(ReviveCooldownMinutes(maxT)) + " min")
                + T(". El revivido queda con Alma frágil ", ". The revived ally gets Fragile soul for ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.FragileMinutes, 10f)) + " min")
                + T(" (no puede ser sostenido otra vez). No funciona contigo mismo ni en JcJ.", " (cannot be held again). It does not work on yourself or in PvP.");
            if (InterventionRemaining(player) > 0f)
                intervention += " " + T("Recarga actual: ", "Current cooldown: ") + Value(Clock(InterventionRemaining(player)));
            AppendUpgrade(text, tier, ReviveUnlock, T("INTERVENCIÓN DE LA LUZ", "LIGHT INTERVENTION"), intervention);
            AppendUpgrade(text, tier, PresenceUnlock, T("PRESENCIA HEROICA", "HEROIC PRESENCE"),
                T("Los aliados a ", "Allies within ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.PresenceRadius, 10f)) + " m") + T(" (y tú) recuperan aguante x", " (and you) recover stamina x") + Value(Cfg(LNE_DraeneiNaaruConfig.PresenceStamina, 1.15f).ToString("0.##", CultureInfo.InvariantCulture)) + T(" y vida x", " and health x") + Value(Cfg(LNE_DraeneiNaaruConfig.PresenceHealth, 1.1f).ToString("0.##", CultureInfo.InvariantCulture)) + ".");
            AppendUpgrade(text, tier, MassUnlock, T("RESURRECCIÓN EN MASA", "MASS RESURRECTION") + " " + Rich("[" + NaaruKey + T(" mantener]", " hold]"), "#FFE08A"),
                T("Con aliados suspendidos a ", "With suspended allies within ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.MassRange, 25f)) + " m") + T(", mantener ", ", holding ") + NaaruKey + " " + Value(N(ChannelLength(2)) + " s") + T(" los revive a todos de una.", " revives them all at once."));
            AppendUpgrade(text, tier, MartyrUnlock, T("MÁRTIR DE LA LUZ", "MARTYR OF THE LIGHT"),
                T("Si mueres, estallas en Luz: curas ", "If you die, you burst into Light: you heal ") + Value(Pct(Cfg(LNE_DraeneiNaaruConfig.MartyrHeal, 0.3f) * HealMultiplier(player))) + T(" a los aliados a ", " to allies within ") + Value(N(Cfg(LNE_DraeneiNaaruConfig.MartyrRadius, 10f)) + " m") + T(" y dañas ", " and deal ") + Value(N(Power(player, Cfg(LNE_DraeneiNaaruConfig.MartyrDamage, 30f)))) + T(" a los enemigos.", " to enemies."));
            text.AppendLine();

            text.AppendLine(Section(T("PROGRESIÓN DE LA BENDICIÓN", "BLESSING PROGRESSION")));
            // These eight entries follow the BossTokens order so index i lines up with
            // HasBoss(player, i).
            string[] boss = { "Eikthyr", T("El Sabio", "The Elder"), T("Tuétano", "Bonemass"), "Moder", "Yagluth", T("La Reina", "The Queen"), "Fader", "Deep North" };
            string[] effect =
            {
                T("Consagración [H].", "Consecration [H]."),
                T("Más curación y recargas más cortas.", "More healing and shorter cooldowns."),
                T("Oración de sanación [V mantener] y Purificar.", "Healing Prayer [V hold] and Purify."),
                T("Juicio de la Luz [H mantener] e Intervención de la Luz (1 aliado).", "Judgment of the Light [H hold] and Light Intervention (1 ally)."),
                T("Revivir a distancia y 2 aliados por intervención.", "Revive from a distance and 2 allies per intervention."),
                T("Presencia heroica.", "Heroic Presence."),
                T("Resurrección en masa, Mártir de la Luz y 4 aliados.", "Mass Resurrection, Martyr of the Light and 4 allies."),
                T("La bendición completa: 6 aliados y las recargas más cortas.", "The full blessing: 6 allies and the shortest cooldowns.")
            };
            for (int i = 0; i < boss.Length; i++)
            {
                bool done = HasBoss(player, i);
                text.AppendLine("• " + Rich(boss[i] + " — " + (done ? T("Completado", "Completed") : T("Pendiente", "Pending")), done ? "#FFD27A" : "#A99BBF") + ": " + effect[i]);
            }
            return text.ToString();
        }

        private static void AppendUpgrade(StringBuilder text, int tier, int unlock, string title, string body)
        {
            // Unlock tier n names the n-th boss as its requirement; 0 or less shows no
            // requirement.
            bool unlocked = tier >= unlock;
            string requirement = unlock <= 0 ? "" : T(" (despierta con ", " (awakens with ") + BossName(unlock) + ")";
            text.AppendLine(Section(title) + (unlocked ? "" : " " + Rich(T("BLOQUEADO", "LOCKED") + requirement, "#8F84A3")));
            text.AppendLine("• " + body);
        }

        private static string BossName(int tier)
        {
            // Tier n maps to the boss whose defeat sets mask bit n; anything outside 1..7 reads as
            // the Deep North.
            switch (tier)
            {
                case 1: return "Eikthyr";
                case 2: return T("El Sabio", "The Elder");
                case 3: return T("Tuétano", "Bonemass");
                case 4: return "Moder";
                case 5: return "Yagluth";
                case 6: return T("La Reina", "The Queen");
                case 7: return "Fader";
                default: return "Deep North";
            }
        }

        internal static void CleanseCharacter(Character c)
        {
            // Lets other systems reuse the Purify list.
            Cleanse(c);
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Adds the relay as soon as any player object wakes.
            /// </summary>
            private static void Postfix(Player __instance) { LNE_DraeneiNaaruSystem.EnsureRelay(__instance); }
        }

        // Tras cada Update: relé en todos los jugadores; lógica local y del mundo solo en el
        // jugador local.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs for every player to keep relays present; the game logic runs only for the local
            /// player. An error inside UpdateLocal also cancels a running channel.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                LNE_DraeneiNaaruSystem.EnsureRelay(__instance);
                if (__instance != Player.m_localPlayer) return;
                try { LNE_DraeneiNaaruSystem.UpdateLocal(__instance); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Draenei] " + ex.Message); LNE_DraeneiNaaruSystem.CancelChannel(__instance, false); }
                try { LNE_DraeneiNaaruSystem.TickWorld(__instance); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Draenei] Mundo: " + ex.Message); }
            }
        }

        // Limpia los visuales del jugador destruido y, si es el local, el estado de sesión.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerOnDestroyPatch
        {
            /// <summary>
            /// The OnDestroy prefix drops visuals for any destroyed player. For the local player it
            /// resets the whole session state so the next world starts clean.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                LNE_DraeneiNaaruSystem.ClearVisuals(__instance);
                if (__instance == Player.m_localPlayer)
                {
                    LNE_DraeneiNaaruSystem._vDown = LNE_DraeneiNaaruSystem._hDown = -1f;
                    LNE_DraeneiNaaruSystem._channelKind = 0;
                    LNE_DraeneiNaaruSystem._giftUntil = 0f;
                    LNE_DraeneiNaaruSystem._suspension = null;
                    LNE_DraeneiNaaruSystem.RejectedGuardians.Clear();
                    LNE_DraeneiNaaruSystem._reviving = null;
                    LNE_DraeneiNaaruSystem.FallenAllies.Clear();
                    LNE_DraeneiNaaruSystem._windowUntil = 0f; LNE_DraeneiNaaruSystem._windowCount = LNE_DraeneiNaaruSystem._windowRevived = 0; LNE_DraeneiNaaruSystem._interventionCooldownPending = false;
                    // -1 forces Publish and SetSuspendedZdo to rewrite every value on the next
                    // player object.
                    LNE_DraeneiNaaruSystem._pubSuspended = LNE_DraeneiNaaruSystem._pubPresence = LNE_DraeneiNaaruSystem._pubGuard = -1; LNE_DraeneiNaaruSystem._pubGuardTime = -1f;
                    LNE_DraeneiNaaruSystem._guardParty = "|"; LNE_DraeneiNaaruSystem._guardGuild = "|"; LNE_DraeneiNaaruSystem._nextPartyRefresh = 0f;
                    if (LNE_DraeneiNaaruSystem._channelVisual != null) UnityEngine.Object.Destroy(LNE_DraeneiNaaruSystem._channelVisual);
                    if (LNE_DraeneiNaaruSystem._giftVisual != null) UnityEngine.Object.Destroy(LNE_DraeneiNaaruSystem._giftVisual);
                    LNE_DraeneiNaaruSystem._giftVisual = null;
                    LNE_DraeneiNaaruSystem._channelVisual = null;
                }
            }
        }

        // Muerte local: cierra suspensión, canalización y revivir; Mártir de la Luz si corresponde.
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            /// <summary>
            /// The death prefix runs before the game's own death handling, and only for the local
            /// player.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                try { LNE_DraeneiNaaruSystem.OnLocalDeath(__instance); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Draenei] Muerte: " + ex.Message); }
            }
        }

        // Sin ataques mientras se canaliza, se revive a un aliado o se está suspendido.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StartAttackPatch
        {
            /// <summary>
            /// Returning false with a false result skips the attack during a channel, a revive hold
            /// or a suspension.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                if (LNE_DraeneiNaaruSystem._channelKind == 0 && LNE_DraeneiNaaruSystem._reviving == null
                    && LNE_DraeneiNaaruSystem._suspension == null) return true;
                __result = false;
                return false;
            }
        }

        // Suspendido en Luz: sin movimiento, salto, agacharse, carrera ni esquiva.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class SuspendedControlsPatch
        {
            /// <summary>
            /// The local suspended player's movement and action inputs are zeroed before the game
            /// applies them.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump,
                ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (LNE_DraeneiNaaruSystem._suspension == null || __instance != Player.m_localPlayer) return;
                movedir = Vector3.zero; jump = crouch = run = autoRun = dodge = false;
            }
        }

        // Intervención: ante un golpe mortal que no viene de otro jugador, un guardián Draenei
        // cercano con cupo publicado te sostiene en suspensión en vez de morir.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class GuardPatch
        {
            /// <summary>
            /// Runs first among prefixes. While suspended or immune, all damage is swallowed. A
            /// non-lethal hit, a fragile player or a player attacker passes through untouched;
            /// otherwise a guardian is searched and, if found, the player is suspended instead of
            /// dying.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                Player player = __instance as Player;
                if (player == null || hit == null || player != Player.m_localPlayer) return true;
                // The one-second dying window lets ExpireSuspension's lethal hit through without a
                // new intervention.
                if (Time.time < LNE_DraeneiNaaruSystem._dyingUntil) return true;
                if (LNE_DraeneiNaaruSystem._suspension != null || Time.time < LNE_DraeneiNaaruSystem._invulnerableUntil) return false;
                try
                {
                    if (player.IsDead() || player.InGodMode()) return true;
                    float health = player.GetHealth();
                    if (hit.GetTotalDamage() < health) return true;
                    // Con Alma frágil o si el atacante es un jugador no hay intervención.
                    if (LNE_DraeneiNaaruSystem.FragileRemaining(player) > 0f || hit.GetAttacker() is Player) return true;
                    // Each lethal hit starts a fresh search, so rejections from an earlier fall do
                    // not carry over.
                    LNE_DraeneiNaaruSystem.RejectedGuardians.Clear();
                    Player guardian = LNE_DraeneiNaaruSystem.FindGuardian(player);
                    if (guardian == null) return true;
                    LNE_DraeneiNaaruSystem.BeginSuspension(player, guardian);
                    return false;
                }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Draenei] Intervención: " + ex.Message); return true; }
            }
        }

        // Daño extra a no-muertos (15 % a 30 % según el nivel) y Luz por golpe, como mucho
        // cada 0,25 s.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class UndeadDamagePatch
        {
            /// <summary>
            /// Boosts the local Draenei's hits on undead by UndeadBonus, skipping ApplyHoly hits,
            /// which already doubled as spirit. Example: tier 4 multiplies a 40 hit by 1.225 to 49.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || LNE_DraeneiNaaruSystem._holyDamage) return;
                Player self = Player.m_localPlayer;
                if (self == null || __instance == self || hit.GetAttacker() != self
                    || !LNE_DraeneiNaaruSystem.IsDraenei(self)
                    || !LNE_DraeneiNaaruSystem.IsUndead(__instance)) return;
                hit.m_damage.Modify(1f + LNE_DraeneiNaaruSystem.UndeadBonus(
                    LNE_DraeneiNaaruSystem.GetBossTier(self)));
                // Light from undead hits is granted at most once every 0.25 s, so a multi-hit
                // attack cannot fill the pool at once.
                if (Time.time - LNE_DraeneiNaaruSystem._lastUndeadGain >= 0.25f)
                {
                    LNE_DraeneiNaaruSystem._lastUndeadGain = Time.time;
                    LNE_DraeneiNaaruSystem.GainLight(LNE_DraeneiNaaruSystem.Cfg(
                        LNE_DraeneiNaaruConfig.LightPerUndeadHit, 3f));
                }
            }
        }
    }
}
