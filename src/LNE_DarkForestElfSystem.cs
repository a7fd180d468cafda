/*
 * Runs the Dark Forest Elf race on every client. Harmony postfixes on Player.Update drive a
 * per-frame loop for the local player, covering grace regeneration, shadowmeld, the three
 * tap-or-hold ability keys and the HUD, plus a world tick for root damage, starfall impacts, owl
 * reveals and the aura. Remote players only get their published shadow flag applied. Grace,
 * cooldowns and ability timers live in static fields for the single local player and are saved
 * into its custom data every 3 s. Abilities act locally and send a semicolon payload through the
 * relay component, and Receive replays it on the other clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using ObleTo.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// The Dark Forest Elf grace. Children of the moon and guardians of the
    /// forest who hunt in silence under moonlight.
    ///     [Nature tap] Calm the Beast          [Nature hold] Entangling Roots
    ///     [Moon tap]   Lunar Arrows            [Moon hold]   Lunar Arrow
    ///     [Star tap]   Sentinel Owl            [Star hold]   Starfall
    ///     Passives: shadowmeld, night stamina/arrow bonus, arrow recovery,
    ///     faster taming near an elf, trueshot aura.
    /// Grace: 0-100. It regenerates everywhere, faster at night, in the
    /// forest and while melded with the shadow.
    /// </summary>
    internal static class LNE_DarkForestElfSystem
    {
        /// <summary>
        /// IsElf accepts either prefab name, compared case-insensitively after any "(Clone)" suffix
        /// is trimmed.
        /// </summary>
        internal const string RacePrefab = "LNE_potionelfodelbosqueoscuro";
        internal const string RacePrefabAlt = "LNE_NightElf";
        internal const string RpcFx = "LNE_DarkElf_Fx_V1";
        internal const string RpcAnimal = "LNE_DarkElf_Animal_V1";
        internal const string CompendiumLabel = "Gracia lunar / Lunar Grace";
        /// <summary>
        /// Upper bound for grace; also the divisor for the HUD fill ratio, the factor in Pct and
        /// the pixels-per-unit of the fill sprite.
        /// </summary>
        private const float GraceMax = 100f;
        /// <summary>
        /// Used three ways: seconds a key must be held before the hold ability fires, the speed
        /// below which the player counts as still for shadowmeld, and the amplitude of HUD pulses.
        /// </summary>
        private const float HoldThreshold = 0.3f;
        /// <summary>
        /// Range in metres for Calm and Roots targeting; the same 25 is also the fallback grace
        /// cost of Lunar Arrows and Sentinel Owl.
        /// </summary>
        private const float AbilityRange = 25f;
        /// <summary>
        /// Custom-data key for the saved grace, written by SaveGrace and read once per player in
        /// UpdateLocal.
        /// </summary>
        private const string GraceKey = "LNE_DarkElfGrace";
        /// <summary>
        /// ZDO bool keys the owning client publishes; other clients read them to hide a melded
        /// player or to grant the trueshot aura.
        /// </summary>
        private static readonly int ShadowHash = StringExtensionMethods.GetStableHashCode("LNE_DarkElfShadow");
        private static readonly int AuraHash = StringExtensionMethods.GetStableHashCode("LNE_DarkElfAura");
        /// <summary>
        /// Starting grace until UpdateLocal loads a saved value; it stays 40 when nothing positive
        /// was saved.
        /// </summary>
        private static float _grace = 40f;
        private static Player _loadedFor;
        /// <summary>
        /// Per key (Nature, Moon, Star): the Time.time the key went down, or -1 while idle.
        /// HoldDone marks that the hold ability already fired for the current press.
        /// </summary>
        private static readonly float[] KeyDown = { -1f, -1f, -1f };
        private static readonly bool[] HoldDone = new bool[3];
        private static float _nextSave;
        private static float _nextWorld;
        private static float _nextAura;
        private static float _nextReveal;
        /// <summary>
        /// Time.time at which each ability's cooldown ends; zero means ready. TryFillGraceForAdmin
        /// resets all six.
        /// </summary>
        private static float _calmReady;
        private static float _rootsReady;
        private static float _lunarReady;
        private static float _eluneReady;
        private static float _owlReady;
        private static float _starReady;
        /// <summary>
        /// Remaining Lunar Arrows and the end of their 30 s window; both must hold for a shot to
        /// become lunar.
        /// </summary>
        private static int _lunarLeft;
        private static float _lunarUntil;
        /// <summary>
        /// End of the 15 s window in which the next bow shot becomes a Lunar Arrow; OnShot zeroes
        /// it on use.
        /// </summary>
        private static float _eluneUntil;
        /// <summary>
        /// Whether the local player is currently melded; changed only through SetShadow so the
        /// status effect and visual follow.
        /// </summary>
        private static bool _shadow;
        /// <summary>
        /// Time the player first stood still in shade, or -1 while not counting; SetShadow resets
        /// it.
        /// </summary>
        private static float _stillSince = -1f;
        /// <summary>
        /// After leaving the meld, the first damaging hit before this time gets the shadow bonus in
        /// ShadowStrikePatch.
        /// </summary>
        private static float _shadowBonusUntil;
        /// <summary>
        /// While in the future the local player is rooted every frame and its attacks are cancelled
        /// by StunAttackPatch.
        /// </summary>
        private static float _stunUntil;
        private static float _regenNow;
        private static string _regenLabel = "";
        private static GameObject _shadowVisual;
        private static GameObject _lunarVisual;
        /// <summary>
        /// Last values written to the ZDO (0 or 1); -1 forces the next Publish to write. They are
        /// reset to -1 when the local player is destroyed.
        /// </summary>
        private static int _pubShadow = -1;
        private static int _pubAura = -1;
        /// <summary>
        /// One-entry cache for GetBossTier: the player it was computed for, the tier and its expiry
        /// 1 s later.
        /// </summary>
        private static Player _tierPlayer;
        private static int _tierCache;
        private static float _tierCacheUntil;
        /// <summary>
        /// The running starfall cast by the local player, or null; TickWorld spawns its impacts and
        /// drops it when it ends.
        /// </summary>
        private static Starfall _starfall;
        /// <summary>
        /// Centre of the owl's watch area and the time it ends; _owlUntil of zero means no owl is
        /// active.
        /// </summary>
        private static Vector3 _owlCenter;
        private static float _owlUntil;
        /// <summary>
        /// NearLight and the shade test are costly, so UpdateShadow reruns them at most every 0.25
        /// s and keeps the result here.
        /// </summary>
        private static float _nextShadeCheck;
        private static bool _shadeOk;

        // Per-tier defaults (index = boss tier).
        internal static readonly float[] DefTameChance = new float[] { 0f, 0f, 0f, 0f, 0.10f, 0.14f, 0.18f, 0.24f, 0.30f };
        /// <summary>
        /// These four arrays are read through Curve with the boss tier as index (0–8). For example
        /// tier 6 gives 30% arrow recovery, 4 s of roots and 25 s of owl.
        /// </summary>
        internal static readonly float[] DefArrowRecovery = new float[] { 0.15f, 0.15f, 0.15f, 0.15f, 0.15f, 0.15f, 0.30f, 0.30f, 0.40f };
        internal static readonly float[] DefRootsSeconds = new float[] { 3f, 3f, 3f, 3f, 3.5f, 4f, 4f, 4.5f, 5f };
        internal static readonly float[] DefOwlSeconds = new float[] { 20f, 20f, 20f, 20f, 20f, 22f, 25f, 28f, 30f };

        /// <summary>
        /// Active root effects: each entry deals Damage as pierce once per second to Target until
        /// Until.
        /// </summary>
        private static readonly List<Rooting> Rootings = new List<Rooting>();
        /// <summary>
        /// Star impacts waiting to land; each hits everything hostile within 1.9 m of Point once
        /// Time.time reaches At.
        /// </summary>
        private static readonly List<PendingStar> PendingStars = new List<PendingStar>();
        /// <summary>
        /// Minimap pin and overhead mark per enemy the owl currently reveals; entries leave through
        /// Unreveal.
        /// </summary>
        private static readonly Dictionary<Character, Minimap.PinData> OwlPins = new Dictionary<Character, Minimap.PinData>();
        private static readonly Dictionary<Character, GameObject> OwlMarks = new Dictionary<Character, GameObject>();

        /// <summary>
        /// Damage is computed once at cast time from Power, so later tier or skill changes don't
        /// affect a running root.
        /// </summary>
        private sealed class Rooting { internal Character Target; internal float Until; internal float NextTick; internal float Damage; }
        /// <summary>
        /// Random is seeded with the same seed sent to other clients, so the damage points follow a
        /// fixed sequence for that cast.
        /// </summary>
        private sealed class Starfall { internal Vector3 Center; internal float Radius; internal float Until; internal float NextStar; internal float Damage; internal System.Random Random; }
        private struct PendingStar { internal Vector3 Point; internal float At; internal float Damage; }
        /// <summary>
        /// Ammo is the item rolled for recovery, From the launch point used to size the Lunar Arrow
        /// stun, and Born drives pruning after 20 s.
        /// </summary>
        private sealed class Shot { internal ItemDrop.ItemData Ammo; internal bool Lunar; internal bool EluneArrow; internal Vector3 From; internal float Born; }
        /// <summary>
        /// Local player's elf arrows still in flight, keyed by projectile; ShotHitPatch removes an
        /// entry when it hits.
        /// </summary>
        private static readonly Dictionary<Projectile, Shot> Shots = new Dictionary<Projectile, Shot>();
        /// <summary>
        /// Monster AIs that ignore targets until the stored time; only the owner of the creature
        /// adds entries, and any damage removes them.
        /// </summary>
        private static readonly Dictionary<MonsterAI, float> Calmed = new Dictionary<MonsterAI, float>();
        private static readonly Dictionary<Character, float> Provoked = new Dictionary<Character, float>();
        /// <summary>
        /// Monster AIs whose UpdateAI is skipped until the stored time; also filled only by the
        /// creature's owner.
        /// </summary>
        private static readonly Dictionary<MonsterAI, float> Stunned = new Dictionary<MonsterAI, float>();
        private static readonly Dictionary<MonsterAI, bool> TameableCache = new Dictionary<MonsterAI, bool>();
        /// <summary>
        /// Expiry times and results for IsElfCached; both maps lose a player's entry when that
        /// player is destroyed.
        /// </summary>
        private static readonly Dictionary<Player, float> ElfCacheUntil = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, bool> ElfCache = new Dictionary<Player, bool>();
        /// <summary>
        /// One SE_Stats template per effect id, built once by Effect and reused for every
        /// application.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> Effects = new Dictionary<string, SE_Stats>();
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc in UnderTrees; hits beyond 24 colliders are not
        /// seen.
        /// </summary>
        private static readonly Collider[] TreeHits = new Collider[24];
        // Reused by NearLight.
        private static readonly List<Piece> NearPieces = new List<Piece>();

        // HUD.
        private static GameObject _hud;
        private static RectTransform _fillRect;
        private static Image _fill;
        private static Text _tierText;
        private static Text _graceText;
        private static Text _statusText;
        /// <summary>
        /// Slot order is Calm, Roots, Lunar, Elune, Owl, Starfall, matching the unlock, ready and
        /// cost arrays in UpdateHud.
        /// </summary>
        private static readonly Image[] SlotIcons = new Image[6];
        private static readonly Text[] SlotStates = new Text[6];
        private static readonly string[] SlotNames = { "Calm", "Roots", "Lunar", "Elune", "Owl", "Starfall" };
        private static readonly int[] SlotIconIds = { 1, 2, 3, 4, 5, 6 };
        private static float _nextHud;
        private static Sprite _fillSprite;
        private static bool _hudWarned;

        // Colors for the Special Effects pillar.
        internal static readonly Color Moon = new Color(0.80f, 0.88f, 1f, 1f);
        internal static readonly Color Elune = new Color(0.62f, 0.48f, 1f, 1f);
        internal static readonly Color Night = new Color(0.25f, 0.32f, 0.85f, 1f);
        internal static readonly Color Nature = new Color(0.42f, 0.95f, 0.50f, 1f);
        internal static readonly Color Leaf = new Color(0.28f, 0.62f, 0.22f, 1f);
        internal static readonly Color Bark = new Color(0.30f, 0.22f, 0.13f, 1f);
        /// <summary>
        /// BossTokens and VentureKeys are parallel: index i is the (i+1)-th boss, so HasBoss checks
        /// both lists at the same index.
        /// </summary>
        private static readonly string[] BossTokens = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };
        // Boss-defeat keys in the player data: Eikthyr, Elder, Bonemass, Moder,
        // Queen/Yagluth, Fader, and the DeepNorth campaign terminal.
        private static readonly string[] VentureKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };

        // Boss tier that unlocks each ability (configurable).
        private static int CalmUnlock { get { return Cfg(LNE_DarkForestElfConfig.CalmTier, 1); } }
        private static int RootsUnlock { get { return Cfg(LNE_DarkForestElfConfig.RootsTier, 2); } }
        private static int LunarUnlock { get { return Cfg(LNE_DarkForestElfConfig.LunarTier, 3); } }
        private static int TameUnlock { get { return Cfg(LNE_DarkForestElfConfig.TameTier, 4); } }
        private static int OwlUnlock { get { return Cfg(LNE_DarkForestElfConfig.OwlTier, 4); } }
        private static int EluneUnlock { get { return Cfg(LNE_DarkForestElfConfig.EluneTier, 5); } }
        private static int AuraUnlock { get { return Cfg(LNE_DarkForestElfConfig.AuraTier, 6); } }
        private static int StarfallUnlock { get { return Cfg(LNE_DarkForestElfConfig.StarfallTier, 7); } }
        private static int CostUnlock { get { return Cfg(LNE_DarkForestElfConfig.CostTier, 8); } }

        /// <summary>
        /// Maps key index 0, 1 and 2 to the Nature, Moon and Star keys; a config entry that is not
        /// bound yet falls back to V, H or B.
        /// </summary>
        private static KeyCode Key(int index)
        {
            return index == 0
                ? (LNE_DarkForestElfConfig.NatureKey == null ? KeyCode.V : LNE_DarkForestElfConfig.NatureKey.Value)
                : index == 1
                    ? (LNE_DarkForestElfConfig.MoonKey == null ? KeyCode.H : LNE_DarkForestElfConfig.MoonKey.Value)
                    : (LNE_DarkForestElfConfig.StarKey == null ? KeyCode.B : LNE_DarkForestElfConfig.StarKey.Value);
        }

        /// <summary>
        /// Each overload returns the config value, or the fallback while the entry is null, such as
        /// before config binding.
        /// </summary>
        private static float Cfg(ConfigEntry<float> entry, float fallback) { return entry == null ? fallback : entry.Value; }
        private static int Cfg(ConfigEntry<int> entry, int fallback) { return entry == null ? fallback : entry.Value; }
        private static bool Cfg(ConfigEntry<bool> entry, bool fallback) { return entry == null ? fallback : entry.Value; }
        /// <summary>
        /// Clamps the tier into the defaults array, then prefers a non-null config entry at that
        /// index. For example tier 12 reads index 8.
        /// </summary>
        private static float Curve(ConfigEntry<float>[] entries, float[] defaults, int tier)
        {
            int index = Mathf.Clamp(tier, 0, defaults.Length - 1);
            return entries != null && index < entries.Length && entries[index] != null ? entries[index].Value : defaults[index];
        }

        // From the cost tier on, every ability costs a configurable fraction less.
        private static float CostScale(int tier)
        {
            return tier >= CostUnlock ? Mathf.Clamp(Cfg(LNE_DarkForestElfConfig.DeepNorthCost, 0.8f), 0.10f, 1f) : 1f;
        }

        /// <summary>
        /// Base cost times CostScale. With a 0.8 scale at the cost tier, Calm's 20 becomes 16.
        /// </summary>
        private static float Cost(ConfigEntry<float> entry, float fallback, int tier) { return Cfg(entry, fallback) * CostScale(tier); }

        /// <summary>
        /// Scales a level-zero value by boss tier, the player and the Bows skill through
        /// LNE_RaceProgression.
        /// </summary>
        private static float Power(Player player, float levelZero)
        {
            return LNE_RaceProgression.AbilityDamage(levelZero, GetBossTier(player), player, Skills.SkillType.Bows);
        }

        /// <summary>
        /// Compares the current race prefab against both accepted names; an empty result from
        /// CurrentRacePrefab is never an elf.
        /// </summary>
        internal static bool IsElf(Player player)
        {
            if (player == null) return false;
            string r = CurrentRacePrefab(player);
            return string.Equals(r, RacePrefab, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(r, RacePrefabAlt, StringComparison.OrdinalIgnoreCase);
        }

        // Short-lived cache for high-frequency hooks (tame speed runs for every
        // TamingUpdate tick of every tameable in range). 1 s stale on race change.
        private static bool IsElfCached(Player player)
        {
            // A hit is used only while the expiry is still ahead; otherwise IsElf runs again and
            // the result is kept for 1 s.
            if (player == null) return false;
            float until;
            bool result;
            if (ElfCacheUntil.TryGetValue(player, out until) && Time.time < until)
            {
                if (ElfCache.TryGetValue(player, out result)) return result;
            }
            result = IsElf(player);
            ElfCache[player] = result;
            ElfCacheUntil[player] = Time.time + 1f;
            return result;
        }

        /// <summary>
        /// Tries three sources in order and returns the first non-blank one: the custom-data key,
        /// the equipped race item's drop prefab name, and the string stored in the ZDO. Each source
        /// sits in its own try, so one failing still lets the next run.
        /// </summary>
        private static string CurrentRacePrefab(Player player)
        {
            if (player == null) return "";
            try
            {
                string custom;
                if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out custom)
                    && !string.IsNullOrWhiteSpace(custom)) return CleanName(custom);
            }
            catch { }
            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                if (equipment != null && equipment.CurrentRaceItem != null && equipment.CurrentRaceItem.m_dropPrefab != null)
                {
                    return CleanName(equipment.CurrentRaceItem.m_dropPrefab.name);
                }
            }
            catch { }
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    string stored = "";
                    try { stored = player.m_nview.GetZDO() != null ? player.m_nview.GetZDO().GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") : ""; } catch { stored = ""; }
                    if (!string.IsNullOrWhiteSpace(stored)) return CleanName(stored);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Trims the name and drops a trailing "(Clone)" (7 characters), so "LNE_NightElf(Clone)"
        /// becomes "LNE_NightElf".
        /// </summary>
        private static string CleanName(string value)
        {
            string clean = (value ?? "").Trim();
            if (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(0, clean.Length - 7).Trim();
            return clean;
        }

        /// <summary>Tier = highest bit in the character's defeat mask.</summary>
        internal static int GetBossTier(Player player)
        {
            if (player == null) return 0;
            // The cache holds one player, so a query for a different player recomputes and
            // replaces it.
            if (player == _tierPlayer && Time.time < _tierCacheUntil) return _tierCache;
            int mask = 0;
            for (int i = 0; i < BossTokens.Length; i++)
            {
                // Boss i sets mask bit MaskBit(i + 1), whether it was earned personally or through
                // the comma list.
                if (HasBoss(player, i)) mask |= LNE_RaceProgression.MaskBit(i + 1);
            }
            // The result is clamped to 0–8 so it stays a valid index into the per-tier arrays.
            int tier = Mathf.Clamp(LNE_RaceProgression.TierFromMask(mask), 0, 8);
            _tierPlayer = player;
            _tierCache = tier;
            _tierCacheUntil = Time.time + 1f;
            return tier;
        }

        /// <summary>
        /// A boss counts if either the per-race key "LNE_DarkForestElf_&lt;token&gt;" or the
        /// matching shared key is present.
        /// </summary>
        private static bool HasBoss(Player player, int index)
        {
            return HasPersonal(player, "LNE_DarkForestElf_" + BossTokens[index]) || HasVenture(player, VentureKeys[index]);
        }

        /// <summary>
        /// True for any non-blank value except "0" and "false" in any case, so "1", "yes" and
        /// "true" all count.
        /// </summary>
        private static bool HasPersonal(Player player, string key)
        {
            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            string value;
            return player.m_customData.TryGetValue(key, out value)
                   && !string.IsNullOrWhiteSpace(value)
                   && value != "0"
                   && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The DeepNorth entry is answered by LNE_DeepNorthProgress; every other key is looked up
        /// in a comma-separated list, trimmed and case-insensitive.
        /// </summary>
        private static bool HasVenture(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player == null || player.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string value;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out value) || string.IsNullOrWhiteSpace(value)) return false;
                string[] keys = value.Split(',');
                for (int i = 0; i < keys.Length; i++)
                {
                    if (string.Equals(keys[i] != null ? keys[i].Trim() : "", key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        // ---- Shared combat gates. --
        internal static bool CanDamage(Player attacker, Character target)
        {
            // Rejects null targets, the attacker itself, the dead and, next, tamed creatures.
            if (attacker == null || target == null || target == (Character)attacker || target.IsDead()) return false;
            try { if (target.IsTamed()) return false; } catch { }
            Player other = target as Player;
            if (other == null)
            {
                // Non-player targets follow BaseAI.IsEnemy; if that throws, the target is treated
                // as hostile.
                try { return BaseAI.IsEnemy(target, (Character)attacker); } catch { return true; }
            }
            // Another player can be damaged only when both have PvP on; any exception means no.
            try { return attacker.IsPVPEnabled() && other.IsPVPEnabled(); } catch { return false; }
        }

        /// <summary>
        /// True only when this client owns the character's network view, the condition for changing
        /// its AI or status effects.
        /// </summary>
        private static bool Owned(Character c)
        {
            try { return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner(); } catch { return false; }
        }

        /// <summary>
        /// Caches per AI whether a Tameable component exists, so repeated checks skip GetComponent.
        /// </summary>
        private static bool IsTameable(MonsterAI ai)
        {
            if (ai == null) return false;
            bool cached;
            if (TameableCache.TryGetValue(ai, out cached)) return cached;
            bool tameable = ai.GetComponent<Tameable>() != null;
            TameableCache[ai] = tameable;
            return tameable;
        }

        // Drop the AI's current targets and its alert flag.
        private static void Release(MonsterAI ai)
        {
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            try { ai.SetAlerted(false); } catch { }
        }

        /// <summary>
        /// Reads the shadow flag the player's owner publishes in the ZDO; it is false on any error
        /// or an invalid view.
        /// </summary>
        private static bool IsShadowed(Player player)
        {
            try { return player.m_nview != null && player.m_nview.IsValid() && player.m_nview.GetZDO().GetBool(ShadowHash, false); }
            catch { return false; }
        }

        private static bool IsProvoked(Character mob)
        {
            float until;
            return Provoked.TryGetValue(mob, out until) && Time.time < until;
        }

        /// <summary>
        /// Collects expired or destroyed keys first and removes them afterwards, because removing
        /// during enumeration would throw. Unity's null check catches destroyed objects.
        /// </summary>
        private static void Sweep<T>(Dictionary<T, float> map) where T : UnityEngine.Object
        {
            List<T> expired = new List<T>();
            foreach (KeyValuePair<T, float> pair in map)
            {
                if (pair.Key == null || Time.time > pair.Value) expired.Add(pair.Key);
            }
            foreach (T key in expired) map.Remove(key);
        }

        // --------------------------------------------------------------- Local

        private static void UpdateLocal(Player player)
        {
            // Runs every frame for the local player only, called from PlayerUpdatePatch.
            bool elf = IsElf(player);
            bool alive = !player.IsDead();

            // The HUD is built and refreshed even for non-elves so it can be hidden; a HUD failure
            // is logged once and doesn't stop the rest.
            try { EnsureHud(); UpdateHud(player, elf && alive); } catch (Exception ex) { WarnHud(ex); }

            // Rooting is reapplied each frame while a stun lasts, for whichever race the player
            // has, and with at least 0.1 s left.
            if (_stunUntil > Time.time) ApplyEffect(player, RootEffect(), Mathf.Max(0.1f, _stunUntil - Time.time));

            // Leaving elf form or dying drops the meld, clears both published flags and cancels
            // keys held down.
            if (!elf || !alive)
            {
                SetShadow(player, false);
                Publish(player, false, false);
                for (int z = 0; z < 3; z++) KeyDown[z] = -1f;
                return;
            }

            // Saved grace is read once per Player instance; SaveGrace stores at least 0.01, so 0
            // from GetData means nothing was saved.
            if (_loadedFor != player)
            {
                _loadedFor = player;
                double saved = GetData(player, GraceKey);
                if (saved > 0.0) _grace = Mathf.Clamp((float)saved, 0f, GraceMax);
            }

            // Order matters: the meld is updated before grace so shadow regen uses the current
            // state, and Publish runs last with the result.
            int tier = GetBossTier(player);
            UpdateShadow(player);
            UpdateGrace(player);
            UpdateNight(player);
            UpdateLunarVisual(player);
            HandleInput(player, tier);
            // The aura flag is published from the aura tier on; other clients grant the aura from
            // it in TickWorld.
            Publish(player, _shadow, tier >= AuraUnlock);

            // Grace is saved every 3 s, on destroy and on admin fill, not every frame.
            if (Time.time >= _nextSave)
            {
                _nextSave = Time.time + 3f;
                SaveGrace(player);
            }
        }

        /// <summary>
        /// Saves only while the player is an elf, and never less than 0.01, so the loader can tell
        /// "saved" from "missing".
        /// </summary>
        private static void SaveGrace(Player player)
        {
            if (player != null && IsElf(player)) SetData(player, GraceKey, Mathf.Max(0.01f, _grace));
        }

        /// <summary>
        /// Only the owner writes, and only when the value differs from the last write, keeping ZDO
        /// traffic down.
        /// </summary>
        private static void Publish(Player player, bool shadow, bool aura)
        {
            try
            {
                if (player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
                ZDO z = player.m_nview.GetZDO();
                int s = shadow ? 1 : 0, a = aura ? 1 : 0;
                if (s != _pubShadow) { z.Set(ShadowHash, shadow); _pubShadow = s; }
                if (a != _pubAura) { z.Set(AuraHash, aura); _pubAura = a; }
            }
            catch { }
        }

        private static bool IsNight()
        {
            try { return EnvMan.IsNight(); } catch { return false; }
        }

        /// <summary>
        /// Meadows, Black Forest and Mistlands all count as forest for regeneration.
        /// </summary>
        private static bool InForest(Player player)
        {
            try
            {
                Heightmap.Biome biome = player.GetCurrentBiome();
                return biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.Mistlands;
            }
            catch { return false; }
        }

        // Grace recovers at every tier.
        private static void UpdateGrace(Player player)
        {
            // Each bonus adds to the base rate and each is floored at zero. With defaults at
            // night, in forest and melded: 0.4 + 1 + 0.4 + 0.5 = 2.3/s, so an empty bar fills in
            // about 43 s.
            float regen = Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.RegenBase, 0.4f));
            List<string> labels = new List<string>();
            if (IsNight())
            {
                regen += Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.RegenNight, 1f));
                labels.Add(T("NOCHE", "NIGHT"));
            }
            if (InForest(player))
            {
                regen += Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.RegenForest, 0.4f));
                labels.Add(T("BOSQUE", "FOREST"));
            }
            if (_shadow)
            {
                regen += Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.RegenShadow, 0.5f));
                labels.Add(T("SOMBRAS", "SHADOWS"));
            }
            _regenNow = regen;
            // The label lists the active bonuses for the HUD status line, or a daytime label when
            // none applies.
            _regenLabel = labels.Count > 0 ? string.Join(" + ", labels.ToArray()) : T("DE DÍA", "DAYTIME");
            // Regeneration scales by frame time and is capped at GraceMax; there is no lower clamp
            // here.
            _grace = Mathf.Min(GraceMax, _grace + regen * Time.deltaTime);
        }

        /// <summary>
        /// Refreshed every frame with a 0.8 s lifetime, so the night bonus ends shortly after dawn.
        /// </summary>
        private static void UpdateNight(Player player)
        {
            if (IsNight())
            {
                ApplyEffect(player, NightEffect(), 0.8f);
            }
        }

        /// <summary>
        /// Any attack, bow draw, block, swim or build mode counts as busy; if the read throws,
        /// speed stays 99, so the player is not still.
        /// </summary>
        private static void UpdateShadow(Player player)
        {
            bool busy = false;
            float move = 99f;
            try
            {
                busy = player.InAttack() || player.IsDrawingBow() || player.IsBlocking() || player.IsSwimming() || player.InPlaceMode();
                move = player.GetVelocity().magnitude;
            }
            catch { }

            // The light and shade checks are throttled to 4 per second; a lit fire or torch
            // cancels shade even at night.
            if (Time.time >= _nextShadeCheck)
            {
                _nextShadeCheck = Time.time + 0.25f;
                _lightNear = NearLight(player);
                _shadeOk = !_lightNear && (IsNight() || InShade(player));
            }

            // Still means moving slower than 0.3 m/s and not busy.
            bool still = move < HoldThreshold && !busy;
            if (!_shadow)
            {
                if (_shadeOk && still)
                {
                    // The first still frame only records the start; the meld begins once
                    // ShadowStill seconds pass (default 1, minimum 0.1).
                    if (_stillSince < 0f) _stillSince = Time.time;
                    else if (Time.time - _stillSince >= Mathf.Max(0.1f, Cfg(LNE_DarkForestElfConfig.ShadowStill, 1f)))
                    {
                        SetShadow(player, true);
                        player.Message(MessageHud.MessageType.TopLeft, T("Te fundes con la sombra.", "You meld with the shadow."));
                    }
                }
                else _stillSince = -1f;
            }
            else if (!still || !_shadeOk)
            {
                // Leaving the meld opens the shadow-strike window, 3 s by default. The light
                // message shows only when the player was still, so light, not movement, ended the
                // meld.
                SetShadow(player, false);
                _shadowBonusUntil = Time.time + Mathf.Max(0.1f, Cfg(LNE_DarkForestElfConfig.ShadowWindow, 3f));
                if (still && _lightNear) player.Message(MessageHud.MessageType.TopLeft, T("La luz del fuego te descubre.", "The firelight reveals you."));
            }
        }

        // Shade = indoors, under a roof, the sun below the horizon or blocked
        // by anything above you, or standing under trees.
        private static int _shadeMask;
        private static bool _lightNear;

        /// <summary>
        /// Interiors and roofs count at once; otherwise the sun test runs and, last, the tree test.
        /// </summary>
        private static bool InShade(Player player)
        {
            try
            {
                if (player.InInterior() || player.IsUnderRoof()) return true;
            }
            catch { }
            if (_shadeMask == 0) _shadeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 eye = player.transform.position + Vector3.up * 1.3f;
            try
            {
                EnvMan env = EnvMan.instance;
                if (env != null)
                {
                    // Negating the sun direction points toward the sun; a y of 0.02 or less means
                    // it is at or below the horizon.
                    Vector3 up = -env.GetSunDirection();
                    if (up.y <= 0.02f) return true;
                    // Anything on the shade mask within 400 m toward the sun blocks it.
                    if (Physics.Raycast(eye, up.normalized, 400f, _shadeMask, QueryTriggerInteraction.Ignore)) return true;
                }
            }
            catch { }
            // Also reached when EnvMan is missing or the sun ray is clear.
            return UnderTrees(player.transform.position);
        }

        /// <summary>
        /// Looks for any collider with a TreeBase parent inside a 3.5 m sphere centred 1.5 m above
        /// the feet.
        /// </summary>
        private static bool UnderTrees(Vector3 position)
        {
            if (_treeMask == 0) _treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            try
            {
                int count = Physics.OverlapSphereNonAlloc(position + Vector3.up * 1.5f, 3.5f, TreeHits, _treeMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    if (TreeHits[i] != null && TreeHits[i].GetComponentInParent<TreeBase>() != null) return true;
                }
            }
            catch { }
            return false;
        }

        // Torches in either hand and any lit fire in radius give you away.
        private static bool NearLight(Player player)
        {
            try
            {
                ItemDrop.ItemData right = player.GetRightItem();
                ItemDrop.ItemData left = player.GetLeftItem();
                bool torch = (right != null && right.m_shared != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) ||
                             (left != null && left.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
                if (torch) return true;
            }
            catch { }
            // A radius of 0 turns the fire checks off, though a held torch still counts.
            float radius = Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.ShadowFireRadius, 7f));
            if (radius <= 0f) return false;
            Vector3 at = player.transform.position;
            try
            {
                // Fire and heat areas are tested at half the radius, for example 3.5 m with the
                // default 7 m.
                if (EffectArea.IsPointInsideArea(at, EffectArea.Type.Fire, radius * 0.5f) != null
                    || EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, radius * 0.5f) != null) return true;
            }
            catch { }
            try
            {
                try
                {
                    NearPieces.Clear();
                    // Burning fireplaces are searched over the full radius; the shared list is
                    // cleared in finally so no stale pieces stay in it.
                    Piece.GetAllPiecesInRadius(at, radius, NearPieces);
                    foreach (Piece piece in NearPieces)
                    {
                        if (piece == null) continue;
                        Fireplace fireplace = piece.GetComponent<Fireplace>();
                        if (fireplace != null && fireplace.IsBurning()) return true;
                    }
                }
                catch { }
            }
            finally { NearPieces.Clear(); }
            return false;
        }

        /// <summary>
        /// Runs on each client for every remote player. It adds LNE_DarkElfHidden once, removing
        /// the enemy HUD at that moment, and calls Keep each frame while shadowed, or Reveal when
        /// not.
        /// </summary>
        private static void UpdateRemoteShadow(Player player)
        {
            bool shadowed = Cfg(LNE_DarkForestElfConfig.ShadowHidePlayers, true) && !player.IsDead() && IsShadowed(player);
            LNE_DarkElfHidden hidden = player.GetComponent<LNE_DarkElfHidden>();
            if (shadowed)
            {
                if (hidden == null)
                {
                    hidden = player.gameObject.AddComponent<LNE_DarkElfHidden>();
                    try { if (EnemyHud.instance != null) EnemyHud.instance.RemoveCharacterHud(player); } catch { }
                }
                hidden.Keep();
            }
            else if (hidden != null) hidden.Reveal();
        }

        /// <summary>
        /// A repeat call with the same state does nothing, so callers may call it every frame.
        /// </summary>
        private static void SetShadow(Player player, bool on)
        {
            if (_shadow == on) return;
            _shadow = on;
            _stillSince = -1f;
            if (on)
            {
                // The effect lifetime is an hour; it ends through RemoveEffect when the meld ends,
                // not by timing out.
                ApplyEffect(player, ShadowEffect(), 3600f);
                try { _shadowVisual = LNE_DarkElfVfx.Shadow(player.transform); } catch { }
            }
            else
            {
                RemoveEffect(player, ShadowEffect());
                if (_shadowVisual != null) LNE_GlyphVfx.SoftRelease(_shadowVisual, 0.6f);
                _shadowVisual = null;
            }
        }

        /// <summary>
        /// The bow glows while lunar arrows remain in their window or a Lunar Arrow is primed.
        /// </summary>
        private static void UpdateLunarVisual(Player player)
        {
            bool bowBlessed = (_lunarLeft > 0 && _lunarUntil > Time.time) || _eluneUntil > Time.time;
            // An expired lunar window discards the arrows left, so the HUD and OnShot agree.
            if (_lunarLeft > 0 && _lunarUntil <= Time.time) _lunarLeft = 0;
            if (bowBlessed && _lunarVisual == null)
            {
                try { _lunarVisual = LNE_DarkElfVfx.BowGlow(player.transform, _eluneUntil > Time.time); }
                catch { }
            }
            else if (!bowBlessed && _lunarVisual != null)
            {
                LNE_GlyphVfx.SoftRelease(_lunarVisual, 0.5f);
                _lunarVisual = null;
            }
        }

        /// <summary>
        /// Adds positive amounts only, capped at GraceMax.
        /// </summary>
        private static void Gain(float amount)
        {
            if (amount > 0f) _grace = Mathf.Min(GraceMax, _grace + amount);
        }

        /// <summary>
        /// Fails for non-elves. A negative amount fills to GraceMax, any other amount is clamped to
        /// 0–100, all cooldowns clear, and the result is saved at once.
        /// </summary>
        internal static bool TryFillGraceForAdmin(Player player, float amount, out float value)
        {
            value = 0f;
            if (player == null || !IsElf(player)) return false;
            _grace = Mathf.Clamp(amount < 0f ? GraceMax : amount, 0f, GraceMax);
            _calmReady = _rootsReady = _lunarReady = _eluneReady = _owlReady = _starReady = 0f;
            value = _grace;
            SaveGrace(player);
            return true;
        }

        // ------------------------------------------------------------ Abilities

        private static void HandleInput(Player player, int tier)
        {
            // Per key, a three-state machine: idle (-1), pressed waiting for the 0.3 s hold, and
            // held with the hold already fired. Blocked input stops new presses and ability
            // firing, but releases still reset the key.
            bool blocked = GameplayInputBlocked();
            for (int i = 0; i < 3; i++)
            {
                KeyCode key = Key(i);
                if (KeyDown[i] < 0f)
                {
                    if (!blocked && Input.GetKeyDown(key))
                    {
                        KeyDown[i] = Time.time;
                        HoldDone[i] = false;
                    }
                }
                else if (!Input.GetKey(key))
                {
                    // A release counts as a tap only if the hold never fired, so one press
                    // triggers either the tap or the hold ability, never both.
                    bool tap = !HoldDone[i];
                    KeyDown[i] = -1f;
                    if (tap && !blocked) Tap(player, tier, i);
                }
                else if (!HoldDone[i] && Time.time - KeyDown[i] >= HoldThreshold)
                {
                    HoldDone[i] = true;
                    if (!blocked) Hold(player, tier, i);
                }
            }
        }

        /// <summary>
        /// Nature key = Calm, Moon key = Lunar Arrows, Star key = Sentinel Owl.
        /// </summary>
        private static void Tap(Player player, int tier, int key)
        {
            if (key == 0) TryCalm(player, tier);
            else if (key == 1) TryLunar(player, tier);
            else TryOwl(player, tier);
        }

        /// <summary>
        /// Hold on Nature = Roots, on Moon = Lunar Arrow, on Star = Starfall.
        /// </summary>
        private static void Hold(Player player, int tier, int key)
        {
            if (key == 0) TryRoots(player, tier);
            else if (key == 1) TryElune(player, tier);
            else TryStarfall(player, tier);
        }

        /// <summary>
        /// Names the boss whose tier unlocks the ability, for example unlock 3 prints Bonemass.
        /// </summary>
        private static bool CheckUnlock(Player player, int tier, int unlock, string es, string en)
        {
            if (tier >= unlock) return true;
            player.Message(MessageHud.MessageType.Center, T(es, en) + T(" despierta al derrotar a ", " awakens after defeating ") + BossName(unlock) + ".");
            return false;
        }

        /// <summary>
        /// Shows the remaining cooldown rounded up: 2.1 s left prints "3 s".
        /// </summary>
        private static bool CheckReady(Player player, float readyAt, string es, string en)
        {
            if (Time.time >= readyAt) return true;
            player.Message(MessageHud.MessageType.Center, T(es, en) + T(" en recarga: ", " cooldown: ") + Mathf.CeilToInt(readyAt - Time.time) + " s.");
            return false;
        }

        /// <summary>
        /// The 0.001 slack lets 19.9995 grace pay a cost of 20; on failure nothing is spent.
        /// </summary>
        private static bool Spend(Player player, float cost)
        {
            if (_grace + 0.001f < cost)
            {
                player.Message(MessageHud.MessageType.Center, T("Te falta Gracia lunar (", "Not enough Lunar Grace (") + Mathf.FloorToInt(_grace) + " / " + Mathf.CeilToInt(cost) + T("). Recuperas más Gracia lunar de noche y en el bosque.", "). Your Lunar Grace recovers faster at night and in the forest."));
                return false;
            }
            _grace -= cost;
            return true;
        }

        private static void TryCalm(Player player, int tier)
        {
            // Unlock and cooldown are checked before aiming, so a locked or cooling ability never
            // spends grace.
            if (!CheckUnlock(player, tier, CalmUnlock, "Calmar a la bestia", "Calm the Beast") || !CheckReady(player, _calmReady, "Calmar a la bestia", "Calm the Beast")) return;
            Character target = AimCharacter(player, AbilityRange);
            Tameable tameable = target != null ? target.GetComponent<Tameable>() : null;
            // Only non-player, non-boss characters with a Tameable count; those already tamed are
            // refused separately.
            if (target == null || target is Player || tameable == null || target.IsBoss())
            {
                player.Message(MessageHud.MessageType.Center, T("Apunta a un animal que se pueda domesticar.", "Aim at an animal that can be tamed."));
                return;
            }
            if (target.IsTamed())
            {
                player.Message(MessageHud.MessageType.Center, T("Ese animal ya es tu amigo.", "That animal is already your friend."));
                return;
            }
            // Grace is spent and the cooldown starts before the tame roll, so a failed tame still
            // costs the full price.
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.CalmCost, 20f, tier))) return;
            _calmReady = Time.time + Cfg(LNE_DarkForestElfConfig.CalmCooldown, 10f);
            PlayCast(player);

            bool tamed = false;
            // Tame chance only from the tame tier on.
            if (tier >= TameUnlock)
            {
                // Already being fed toward taming? Kindness counts.
                float progress = 0f;
                // Progress is the share of taming already done. For 1800 s taming time with 900 s
                // left it is 0.5.
                try { float max = Mathf.Max(1f, tameable.m_tamingTime); progress = Mathf.Clamp01(1f - tameable.GetRemainingTime() / max); }
                catch { }
                // Tier chance plus progress times the fed bonus. At tier 5 with progress 0.5: 0.14
                // + 0.5 × 0.2 = 0.24.
                float chance = Mathf.Clamp01(Curve(LNE_DarkForestElfConfig.TameChance, DefTameChance, tier) + progress * Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.TameFedBonus, 0.2f)));
                tamed = UnityEngine.Random.value < chance;
            }
            float seconds = Mathf.Max(1f, Cfg(LNE_DarkForestElfConfig.CalmSeconds, 20f));

            ZDOID animalId = target.GetZDOID();
            // Kind 2 also tames; kind 1 only calms. The same kind goes to other clients as "1" or
            // "0".
            ApplyAnimal(target, tamed ? 2 : 1, seconds);
            Send(player, "C;" + Id(animalId) + ";" + F(seconds) + ";" + (tamed ? "1" : "0"));
            player.Message(MessageHud.MessageType.Center, tamed ? T("¡El animal confía en ti! Ahora es tu compañero.", "The animal trusts you! It is your companion now.") : T("La bestia se calma.", "The beast calms down."));
        }

        /// <summary>
        /// Needs a target CanDamage accepts, so tamed animals and non-PvP players are refused
        /// before grace is spent.
        /// </summary>
        private static void TryRoots(Player player, int tier)
        {
            if (!CheckUnlock(player, tier, RootsUnlock, "Raíces enredadoras", "Entangling Roots") || !CheckReady(player, _rootsReady, "Raíces enredadoras", "Entangling Roots")) return;
            Character target = AimCharacter(player, AbilityRange);
            if (target == null || !CanDamage(player, target))
            {
                player.Message(MessageHud.MessageType.Center, T("Apunta a un enemigo.", "Aim at an enemy."));
                return;
            }
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.RootsCost, 30f, tier))) return;
            _rootsReady = Time.time + Cfg(LNE_DarkForestElfConfig.RootsCooldown, 18f);
            PlayCast(player);
            float seconds = Curve(LNE_DarkForestElfConfig.RootsSeconds, DefRootsSeconds, tier);
            // Bosses and players are rooted half as long: 4 s at tier 6 becomes 2 s.
            if (target.IsBoss() || target is Player) seconds *= 0.5f;
            // The root's first tick lands 0.5 s after the cast; TickWorld then ticks it once per
            // second.
            Rootings.Add(new Rooting { Target = target, Until = Time.time + seconds, NextTick = Time.time + 0.5f, Damage = Power(player, Cfg(LNE_DarkForestElfConfig.RootsDamage, 4f)) });
            ZDOID targetId = target.GetZDOID();
            ApplyRoots(target, seconds, player);
            Send(player, "R;" + Id(targetId) + ";" + F(seconds));
        }

        /// <summary>
        /// Arms a count of enhanced shots instead of firing anything; OnShot consumes them.
        /// </summary>
        private static void TryLunar(Player player, int tier)
        {
            if (!CheckUnlock(player, tier, LunarUnlock, "Las Flechas lunares", "Lunar Arrows") || !CheckReady(player, _lunarReady, "Flechas lunares", "Lunar Arrows")) return;
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.LunarCost, AbilityRange, tier))) return;
            _lunarReady = Time.time + Cfg(LNE_DarkForestElfConfig.LunarCooldown, 20f);
            // The arrow count is rounded and at least 1, for example 4.6 gives 5.
            _lunarLeft = Mathf.Max(1, Mathf.RoundToInt(Cfg(LNE_DarkForestElfConfig.LunarArrows, 5f)));
            _lunarUntil = Time.time + 30f;
            LNE_DarkElfVfx.MoonCall(player.transform, false);
            player.Message(MessageHud.MessageType.TopLeft, T("Flechas lunares: ", "Lunar Arrows: ") + _lunarLeft);
        }

        /// <summary>
        /// Primes a single enhanced shot for 15 s; OnShot uses it before any lunar arrows.
        /// </summary>
        private static void TryElune(Player player, int tier)
        {
            if (!CheckUnlock(player, tier, EluneUnlock, "La Flecha lunar", "Lunar Arrow") || !CheckReady(player, _eluneReady, "Flecha lunar", "Lunar Arrow")) return;
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.EluneCost, 35f, tier))) return;
            _eluneReady = Time.time + Cfg(LNE_DarkForestElfConfig.EluneCooldown, 25f);
            _eluneUntil = Time.time + 15f;
            // The current bow glow is dropped so UpdateLunarVisual recreates it next frame with
            // the Lunar Arrow look.
            if (_lunarVisual != null) { LNE_GlyphVfx.SoftRelease(_lunarVisual, 0.2f); _lunarVisual = null; }
            LNE_DarkElfVfx.MoonCall(player.transform, true);
            player.Message(MessageHud.MessageType.TopLeft, T("Flecha lunar lista: tu próximo disparo aturde.", "Lunar Arrow ready: your next shot stuns."));
        }

        /// <summary>
        /// Owl range is clamped to 5–200 m and the centre placed where the camera looks.
        /// </summary>
        private static void TryOwl(Player player, int tier)
        {
            if (!CheckUnlock(player, tier, OwlUnlock, "El Búho centinela", "The Sentinel Owl") || !CheckReady(player, _owlReady, "Búho centinela", "Sentinel Owl")) return;
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.OwlCost, AbilityRange, tier))) return;
            _owlReady = Time.time + Cfg(LNE_DarkForestElfConfig.OwlCooldown, 40f);
            float seconds = Curve(LNE_DarkForestElfConfig.OwlSeconds, DefOwlSeconds, tier);
            Vector3 center = AimPoint(player, Mathf.Clamp(Cfg(LNE_DarkForestElfConfig.OwlRange, 60f), 5f, 200f));
            // A new owl clears every pin and mark of the previous one first.
            ClearOwl();
            _owlCenter = center;
            _owlUntil = Time.time + seconds;
            // The owl runs locally through UpdateOwl and on other clients through the "O" payload.
            _nextReveal = 0f;
            LNE_DarkElfOwl.Create(player.transform, center, seconds);
            Send(player, "O;" + V(center) + ";" + F(seconds));
            player.Message(MessageHud.MessageType.TopLeft, T("El búho centinela vigila desde el cielo.", "The sentinel owl keeps watch from the sky."));
        }

        /// <summary>
        /// Stars fall around the caster's own ground point, not the aim point.
        /// </summary>
        private static void TryStarfall(Player player, int tier)
        {
            if (!CheckUnlock(player, tier, StarfallUnlock, "La Lluvia de estrellas", "Starfall") || !CheckReady(player, _starReady, "Lluvia de estrellas", "Starfall")) return;
            if (!Spend(player, Cost(LNE_DarkForestElfConfig.StarfallCost, 60f, tier))) return;
            _starReady = Time.time + Cfg(LNE_DarkForestElfConfig.StarfallCooldown, 90f);
            float radius = Mathf.Clamp(Cfg(LNE_DarkForestElfConfig.StarfallRadius, 10f), 2f, 40f);
            float seconds = Mathf.Clamp(Cfg(LNE_DarkForestElfConfig.StarfallSeconds, 4f), 1f, 30f);
            // The seed goes to the local damage generator, the local Create call and the payload,
            // so every client calls Create with the same value.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            Vector3 center = LNE_RaceVfxKit.GroundPoint(player.transform.position);
            PlayCast(player);
            // The first star is due 0.2 s after the cast.
            _starfall = new Starfall { Center = center, Radius = radius, Until = Time.time + seconds, NextStar = Time.time + 0.2f, Damage = Power(player, Cfg(LNE_DarkForestElfConfig.StarDamage, 10f)), Random = new System.Random(seed) };
            LNE_DarkElfStarfall.Create(center, radius, seconds, seed, false);
            Send(player, "F;" + V(center) + ";" + seed.ToString(CultureInfo.InvariantCulture) + ";" + F(seconds) + ";" + F(radius));
            player.Message(MessageHud.MessageType.Center, T("¡Lluvia de estrellas!", "Starfall!"));
        }

        // -------------------------------------------------------------- Bow

        private static void OnShot(Projectile projectile, Character owner, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            // Handles only projectiles fired by the local player from a Bows-skill weapon.
            if (projectile == null || owner == null || owner != Player.m_localPlayer) return;
            Player player = (Player)owner;
            bool bow = weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Bows;
            if (!bow) return;

            // Passive damage bonus: applies to every race's bow.
            bool elf = IsElf(player);
            float bonus = 1f;
            // Night (elves only) and the aura (any race) stack additively: 1 + 0.10 + 0.10 = 1.2×
            // damage.
            if (elf && IsNight()) bonus += Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.NightBowDamage, 0.10f));
            if (HasEffect(player, AuraEffect())) bonus += Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.AuraBowDamage, 0.10f));
            // Damage is changed only when a bonus applies, on both the live and the original hit
            // data.
            if (bonus > 1.001f)
            {
                projectile.m_damage.Modify(bonus);
                if (projectile.m_originalHitData != null) projectile.m_originalHitData.m_damage.Modify(bonus);
            }

            if (!elf) return;
            Shot shot = new Shot { Ammo = ammo, From = projectile.transform.position, Born = Time.time };
            // A primed Lunar Arrow takes priority and leaves the lunar arrow count untouched; at
            // most one enhancement applies per shot.
            if (_eluneUntil > Time.time)
            {
                _eluneUntil = 0f;
                shot.EluneArrow = true;
                AddSpirit(projectile, Power(player, Cfg(LNE_DarkForestElfConfig.EluneDamage, 20f)));
                LNE_DarkElfVfx.ArrowTrail(projectile.transform, true);
            }
            else if (_lunarLeft > 0 && _lunarUntil > Time.time)
            {
                _lunarLeft--;
                shot.Lunar = true;
                AddSpirit(projectile, Power(player, Cfg(LNE_DarkForestElfConfig.LunarDamage, 8f)));
                LNE_DarkElfVfx.ArrowTrail(projectile.transform, false);
            }
            Shots[projectile] = shot;
            // Above 48 tracked shots, destroyed projectiles and those older than 20 s are pruned.
            if (Shots.Count > 48)
            {
                List<Projectile> dead = new List<Projectile>();
                foreach (KeyValuePair<Projectile, Shot> pair in Shots)
                {
                    if (pair.Key == null || Time.time - pair.Value.Born > 20f) dead.Add(pair.Key);
                }
                foreach (Projectile d in dead) Shots.Remove(d);
            }
        }

        /// <summary>
        /// Adds the spirit damage to both the projectile's damage and its original hit data.
        /// </summary>
        private static void AddSpirit(Projectile projectile, float amount)
        {
            if (amount <= 0f) return;
            projectile.m_damage.m_spirit += amount;
            if (projectile.m_originalHitData != null) projectile.m_originalHitData.m_damage.m_spirit += amount;
        }

        /// <summary>
        /// Runs for every tracked elf arrow that hits, whether or not the arrow was enhanced.
        /// </summary>
        private static void OnShotHit(Shot shot, Collider collider, Vector3 point)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int tier = GetBossTier(player);
            Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
            // The recovery roll happens before any target check, so an arrow that hits ground or a
            // wall can also return, provided the inventory has room.
            if (shot.Ammo != null && shot.Ammo.m_dropPrefab != null && UnityEngine.Random.value < Curve(LNE_DarkForestElfConfig.ArrowRecovery, DefArrowRecovery, tier))
            {
                try
                {
                    Inventory inventory = player.GetInventory();
                    if (inventory != null && inventory.CanAddItem(shot.Ammo.m_dropPrefab, 1))
                    {
                        player.PickupPrefab(shot.Ammo.m_dropPrefab, 1, false);
                        LNE_DarkElfVfx.Recover(point);
                    }
                }
                catch { }
            }
            if (shot.Lunar) LNE_DarkElfVfx.MoonBurst(point, false);
            if (shot.EluneArrow) LNE_DarkElfVfx.MoonBurst(point, true);
            // Effects on the target need a character this player may damage; hits on allies only
            // recover arrows and show bursts.
            if (target == null || target == (Character)player || !CanDamage(player, target)) return;
            ZDOID targetId = target.GetZDOID();
            if (shot.EluneArrow)
            {
                float distance = Vector3.Distance(shot.From, point);
                // Stun = 1 s plus 1 s per 10 m flown, capped at EluneMaxStun. A 25 m shot gives
                // 3.5 s, halved to 1.75 s on a boss.
                float seconds = Mathf.Clamp(1f + distance / 10f, 1f, Mathf.Max(0.5f, Cfg(LNE_DarkForestElfConfig.EluneMaxStun, 4f)));
                if (target.IsBoss() || target is Player) seconds *= 0.5f;
                ApplyStun(target, seconds, player);
                Send(player, "T;" + Id(targetId) + ";" + F(seconds));
            }
            else if (shot.Lunar)
            {
                float slow = Mathf.Clamp(Cfg(LNE_DarkForestElfConfig.LunarSlow, 0.2f), 0f, 0.9f);
                ApplyLunarSlow(target, slow, 2f, player);
                Send(player, "L;" + Id(targetId) + ";" + F(slow) + ";2");
            }
        }

        // -------------------------------------------------------------- Owl

        private static void UpdateOwl(Player local)
        {
            // Runs every 0.25 s from TickWorld while an owl is active, and clears the owl on
            // expiry or death.
            if (_owlUntil <= 0f) return;
            if (Time.time >= _owlUntil || local.IsDead())
            {
                ClearOwl();
                return;
            }
            float radius = Mathf.Max(5f, Cfg(LNE_DarkForestElfConfig.OwlRadius, 35f));
            HashSet<Character> seen = new HashSet<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == (Character)local || c.IsDead()) continue;
                bool enemy;
                Player other = c as Player;
                if (other != null) enemy = BothPvp(local, other);
                else
                {
                    try { enemy = !c.IsTamed() && BaseAI.IsEnemy(c, local); } catch { enemy = false; }
                }
                // Enemies are non-tamed hostile creatures, or players with both sides in PvP,
                // within OwlRadius of the owl centre.
                if (!enemy || (c.transform.position - _owlCenter).sqrMagnitude > radius * radius) continue;
                seen.Add(c);
                Minimap.PinData pin;
                // A new pin is made for each newly seen enemy; known ones only move their pin to
                // the current position.
                if (!OwlPins.TryGetValue(c, out pin) || pin == null)
                {
                    try
                    {
                        if (Minimap.instance != null)
                        {
                            pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, string.Empty, false, false, 0L, default(Splatform.PlatformUserID));
                            if (pin != null) pin.m_icon = LNE_DarkElfVfx.Icon(9);
                            OwlPins[c] = pin;
                        }
                    }
                    catch { }
                }
                else pin.m_pos = c.transform.position;
                GameObject mark;
                if (!OwlMarks.TryGetValue(c, out mark) || mark == null)
                {
                    try { OwlMarks[c] = LNE_DarkElfVfx.EyeMark(c); } catch { }
                }
            }
            // Enemies out of range, dead or destroyed are unrevealed after the scan, so pins never
            // linger.
            List<Character> gone = new List<Character>();
            foreach (Character c in OwlPins.Keys)
            {
                if (c == null || !seen.Contains(c)) gone.Add(c);
            }
            foreach (Character c in gone) Unreveal(c);
        }

        /// <summary>
        /// Removes the minimap pin and fades the mark for one character, dropping it from both
        /// maps.
        /// </summary>
        private static void Unreveal(Character c)
        {
            Minimap.PinData pin;
            if (OwlPins.TryGetValue(c, out pin) && pin != null && Minimap.instance != null)
            {
                try { Minimap.instance.RemovePin(pin); } catch { }
            }
            OwlPins.Remove(c);
            GameObject mark;
            if (OwlMarks.TryGetValue(c, out mark) && mark != null) LNE_GlyphVfx.SoftRelease(mark, 0.4f);
            OwlMarks.Remove(c);
        }

        /// <summary>
        /// Zeroing _owlUntil stops UpdateOwl. Marks whose character had no pin entry are faded by
        /// the second loop.
        /// </summary>
        private static void ClearOwl()
        {
            _owlUntil = 0f;
            foreach (Character c in new List<Character>(OwlPins.Keys)) Unreveal(c);
            foreach (GameObject mark in OwlMarks.Values)
            {
                if (mark != null) LNE_GlyphVfx.SoftRelease(mark, 0.4f);
            }
            OwlPins.Clear();
            OwlMarks.Clear();
        }

        private static bool BothPvp(Player a, Player b)
        {
            if (a == null || b == null || a == b) return false;
            try { return a.IsPVPEnabled() && b.IsPVPEnabled(); } catch { return false; }
        }

        // -------------------------------------------------------------- Effects

        private static void ApplyAnimal(Character target, int kind, float seconds)
        {
            // Every client shows the calm effect; only the creature's owner changes its AI and
            // tames it.
            if (target == null || target.IsDead()) return;
            LNE_DarkElfVfx.Calm(target.transform, kind == 2);
            if (!Owned(target)) return;
            MonsterAI ai = target.GetBaseAI() as MonsterAI;
            if (ai == null) return;
            // Calm lasts 1–120 s; any damage ends it early through ProvokePatch.
            Calmed[ai] = Time.time + Mathf.Clamp(seconds, 1f, 120f);
            Release(ai);
            Provoked.Remove(target);
            if (kind == 2)
            {
                try
                {
                    Tameable tameable = target.GetComponent<Tameable>();
                    if (tameable != null && !target.IsTamed()) tameable.Tame();
                }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE DarkElf] Domesticar: " + ex.Message); }
            }
        }

        /// <summary>
        /// Every client shows the roots. Players are rooted only on their own client and only if
        /// both have PvP; creatures only on their owner's client.
        /// </summary>
        private static void ApplyRoots(Character target, float seconds, Player caster)
        {
            if (target == null || target.IsDead()) return;
            seconds = Mathf.Clamp(seconds, 0.2f, 30f);
            LNE_DarkElfVfx.Roots(target.transform, seconds);
            if (target == Player.m_localPlayer)
            {
                Player self = (Player)target;
                if (!BothPvp(caster, self)) return;
                ApplyEffect(target, RootEffect(), seconds);
                self.Message(MessageHud.MessageType.TopLeft, T("¡Raíces! No puedes moverte.", "Roots! You cannot move."));
            }
            else if (!(target is Player) && Owned(target)) ApplyEffect(target, RootEffect(), seconds);
        }

        /// <summary>
        /// Like roots, but a local player's stun also blocks attacks, and a creature's AI pauses
        /// through Stunned.
        /// </summary>
        private static void ApplyStun(Character target, float seconds, Player caster)
        {
            if (target == null || target.IsDead()) return;
            seconds = Mathf.Clamp(seconds, 0.2f, 15f);
            LNE_DarkElfVfx.Stun(target.transform, seconds);
            if (target == Player.m_localPlayer)
            {
                Player self = (Player)target;
                if (!BothPvp(caster, self)) return;
                // Overlapping stuns keep the later end time instead of shortening one already
                // running.
                _stunUntil = Mathf.Max(_stunUntil, Time.time + seconds);
                ApplyEffect(target, RootEffect(), seconds);
                self.Message(MessageHud.MessageType.Center, T("¡Aturdido por la Flecha lunar!", "Stunned by Lunar Arrow!"));
            }
            else
            {
                if (target is Player || !Owned(target)) return;
                MonsterAI ai = target.GetBaseAI() as MonsterAI;
                if (ai != null)
                {
                    float until;
                    // The AI stays paused until the later of the old and new end times.
                    Stunned[ai] = Mathf.Max(Stunned.TryGetValue(ai, out until) ? until : 0f, Time.time + seconds);
                }
                ApplyEffect(target, RootEffect(), seconds);
                try { target.Stagger(-target.transform.forward); } catch { }
            }
        }

        /// <summary>
        /// A slow on the local player needs both players in PvP; creatures are slowed only by their
        /// owner.
        /// </summary>
        private static void ApplyLunarSlow(Character target, float slow, float seconds, Player caster)
        {
            if (target == null || target.IsDead()) return;
            if (target == Player.m_localPlayer)
            {
                if (BothPvp(caster, (Player)target)) ApplyEffect(target, SlowEffect(slow), seconds);
            }
            else if (!(target is Player) && Owned(target)) ApplyEffect(target, SlowEffect(slow), seconds);
        }

        /// <summary>
        /// Builds an SE_Stats once per id; the id also becomes the name whose hash RemoveEffect and
        /// HasEffect use.
        /// </summary>
        private static SE_Stats Effect(string id, string es, string en, string tipEs, string tipEn, int icon)
        {
            SE_Stats cached;
            if (Effects.TryGetValue(id, out cached) && cached != null) return cached;
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = id;
            effect.m_name = T(es, en);
            effect.m_tooltip = T(tipEs, tipEn);
            effect.m_ttl = 1f;
            try { effect.m_icon = LNE_DarkElfVfx.Icon(icon); } catch { }
            Effects[id] = effect;
            return effect;
        }

        private static SE_Stats ShadowEffect()
        {
            return Effect("SE_LNE_DarkElfShadowmeld", "Fundido con la sombra", "Shadowmeld", "Nadie te ve: ni los monstruos ni los otros jugadores. Si te mueves, apareces. Tu primer golpe al salir pega más.", "Nobody sees you: neither monsters nor other players. If you move, you appear. Your first hit when you come out deals more.", 7);
        }

        private static SE_Stats NightEffect()
        {
            SE_Stats effect = Effect("SE_LNE_DarkElfNight", "Hija de la noche", "Daughter of the night", "De noche recuperas más aguante y tus flechas pegan más.", "At night you recover more stamina and your arrows hit harder.", 8);
            effect.m_staminaRegenMultiplier = Mathf.Max(1f, Cfg(LNE_DarkForestElfConfig.NightStamina, 1.15f));
            return effect;
        }

        private static SE_Stats AuraEffect()
        {
            return Effect("SE_LNE_DarkElfTrueshot", "Aura de puntería", "Trueshot aura", "Un elfo del bosque oscuro cerca: tus flechas pegan más.", "A Dark Forest Elf nearby: your arrows hit harder.", 3);
        }

        /// <summary>
        /// A speed modifier of -1 stops movement entirely.
        /// </summary>
        private static SE_Stats RootEffect()
        {
            SE_Stats effect = Effect("SE_LNE_DarkElfRooted", "Enredado", "Rooted", "Raíces o la luz de la Luna te sujetan: no puedes moverte.", "Roots or moonlight hold you: you cannot move.", 2);
            effect.m_speedModifier = -1f;
            return effect;
        }

        /// <summary>
        /// The template is shared, so each call overwrites the modifier for the next application;
        /// 0.2 gives -0.2 speed.
        /// </summary>
        private static SE_Stats SlowEffect(float slow)
        {
            SE_Stats effect = Effect("SE_LNE_DarkElfLunarSlow", "Luz lunar", "Moonlight", "Una flecha lunar te frena.", "A lunar arrow slows you.", 3);
            effect.m_speedModifier = -Mathf.Clamp(slow, 0f, 0.9f);
            return effect;
        }

        /// <summary>
        /// The lifetime is written onto the shared template before it is added, with at least 0.1
        /// s.
        /// </summary>
        private static void ApplyEffect(Character c, SE_Stats template, float ttl)
        {
            if (c == null || template == null) return;
            try
            {
                SEMan seman = c.GetSEMan();
                if (seman == null) return;
                template.m_ttl = Mathf.Max(0.1f, ttl);
                seman.AddStatusEffect(template, true);
            }
            catch { }
        }

        /// <summary>
        /// Removes by the stable hash of the template name, matching how it was added.
        /// </summary>
        private static void RemoveEffect(Character c, SE_Stats template)
        {
            if (c == null || template == null) return;
            try
            {
                SEMan seman = c.GetSEMan();
                if (seman != null) seman.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode(template.name), true);
            }
            catch { }
        }

        private static bool HasEffect(Character c, SE_Stats template)
        {
            try
            {
                return c != null && template != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode(template.name));
            }
            catch { return false; }
        }

        // -------------------------------------------------------------- Relay

        private static void EnsureRelay(Player player)
        {
            // Called from Awake and every Update, so each player, remote ones included, has a
            // relay component.
            if (player != null && player.GetComponent<LNE_DarkElfRelay>() == null) player.gameObject.AddComponent<LNE_DarkElfRelay>();
        }

        /// <summary>
        /// Payloads are silently dropped when the player has no relay yet.
        /// </summary>
        private static void Send(Player player, string payload)
        {
            LNE_DarkElfRelay relay = player != null ? player.GetComponent<LNE_DarkElfRelay>() : null;
            if (relay != null) relay.Send(payload);
        }

        /// <summary>
        /// Writes the ZDOID as "user;id", two fields read back by FindCharacter.
        /// </summary>
        private static string Id(ZDOID id)
        {
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ";" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the ZDOID from two fields; a negative or unparseable id becomes 0.
        /// </summary>
        private static Character FindCharacter(string[] parts, int index)
        {
            ZDOID id = new ZDOID(ParseLong(parts, index), (uint)Mathf.Max(0L, ParseLong(parts, index + 1)));
            try
            {
                GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                return obj != null ? obj.GetComponent<Character>() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Ignores the local player's own payloads. Field 0 selects the action and fields start at
        /// 1. "C" reads seconds at 3 and the tamed flag at 4; "F" reads the position at 1–3, then
        /// seed, seconds and radius at 4, 5 and 6.
        /// </summary>
        internal static void Receive(Player sender, string payload)
        {
            if (sender == null || sender == Player.m_localPlayer || string.IsNullOrEmpty(payload)) return;
            string[] p = payload.Split(';');
            switch (p[0])
            {
                // A flag of 1 means tame (kind 2), anything else calm.
                case "C": ApplyAnimal(FindCharacter(p, 1), ParseInt(p, 4) == 1 ? 2 : 1, ParseFloat(p, 3)); break;
                case "R": ApplyRoots(FindCharacter(p, 1), ParseFloat(p, 3), sender); break;
                case "T": ApplyStun(FindCharacter(p, 1), ParseFloat(p, 3), sender); break;
                case "L": ApplyLunarSlow(FindCharacter(p, 1), Mathf.Clamp(ParseFloat(p, 3), 0f, 0.9f), Mathf.Clamp(ParseFloat(p, 4), 0.1f, 10f), sender); break;
                case "O": LNE_DarkElfOwl.Create(sender.transform, ParseVector(p, 1), Mathf.Clamp(ParseFloat(p, 4), 1f, 120f)); break;
                // The radius is clamped to 2–40 and the duration to 1–30, as in TryStarfall.
                case "F": LNE_DarkElfStarfall.Create(ParseVector(p, 1), Mathf.Clamp(ParseFloat(p, 6), 2f, 40f), Mathf.Clamp(ParseFloat(p, 5), 1f, 30f), ParseInt(p, 4), false); break;
            }
        }

        /// <summary>
        /// Invariant culture with up to three decimals keeps the decimal point a dot for every
        /// locale, for example 3.5 → "3.5".
        /// </summary>
        private static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return F(v.x) + ";" + F(v.y) + ";" + F(v.z); }
        private static string N(float value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }
        private static int ParseInt(string[] parts, int index) { int value; return index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0; }
        private static long ParseLong(string[] parts, int index) { long value; return index < parts.Length && long.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0L; }
        /// <summary>
        /// Missing, unparseable, NaN or infinite fields all become 0; receivers then clamp most
        /// values.
        /// </summary>
        private static float ParseFloat(string[] parts, int index) { float value; return index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0f; }
        private static Vector3 ParseVector(string[] parts, int index) { return new Vector3(ParseFloat(parts, index), ParseFloat(parts, index + 1), ParseFloat(parts, index + 2)); }

        /// <summary>
        /// Returns 0 when the key is missing or unparseable, which UpdateLocal treats as no saved
        /// grace.
        /// </summary>
        private static double GetData(Player player, string key)
        {
            try
            {
                string value;
                double v;
                if (player != null && player.m_customData != null && player.m_customData.TryGetValue(key, out value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return 0.0;
        }

        private static void SetData(Player player, string key, double value)
        {
            try { if (player != null && player.m_customData != null) player.m_customData[key] = value.ToString("0.###", CultureInfo.InvariantCulture); }
            catch { }
        }

        // -------------------------------------------------------------- Aim/VFX

        // Sphere-cast along the camera view, nearest hit first; anything that is
        // not a character more than 2 m out blocks the aim.
        private static int _charMask;
        private static int _aimMask;
        private static int _treeMask;

        /// <summary>
        /// Sweeps a 0.6 m sphere from the camera, or the eye point if no camera exists, and checks
        /// hits nearest first.
        /// </summary>
        private static Character AimCharacter(Player player, float range)
        {
            if (_charMask == 0) _charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox", "Default", "static_solid", "terrain", "piece");
            try
            {
                GameCamera camera = GameCamera.instance;
                Vector3 eye = camera != null ? camera.transform.position : player.GetEyePoint();
                Vector3 look = camera != null ? camera.transform.forward : player.GetLookDir();
                // The cast reaches 8 m past the range, since it starts at the camera behind the
                // player; the distance from the player is checked below.
                var hits = Physics.SphereCastAll(eye, 0.6f, look, range + 8f, _charMask, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform)) continue;
                    Character target = hit.collider.GetComponentInParent<Character>();
                    if (target == null)
                    {
                        // Non-character hits within 2 m, such as the player's surroundings near
                        // the camera, are skipped; farther ones end the search.
                        if (hit.distance > 2f) break; // Blocked by ground or structure.
                        continue;
                    }
                    if (target == player || target.IsDead()) continue;
                    // The first character found beyond range ends the search instead of trying
                    // farther hits.
                    if (Vector3.Distance(target.transform.position, player.transform.position) > range) break;
                    return target;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers the ray hit when it lies within range of the player; otherwise takes the point
        /// at range along the view at the player's height. On an exception it uses a flat point up
        /// to 30 m ahead.
        /// </summary>
        private static Vector3 AimPoint(Player player, float range)
        {
            if (_aimMask == 0) _aimMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Vector3 flat = player.transform.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.forward;
            flat.Normalize();
            Vector3 projected = player.transform.position + flat * Mathf.Min(range, 30f);
            try
            {
                GameCamera camera = GameCamera.instance;
                Vector3 eye = camera != null ? camera.transform.position : player.GetEyePoint();
                Vector3 look = camera != null ? camera.transform.forward : player.GetLookDir();
                if (Physics.Raycast(eye, look, out RaycastHit hit, range + 10f, _aimMask, QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(hit.point, player.transform.position) <= range)
                {
                    return LNE_RaceVfxKit.GroundPoint(hit.point);
                }
                Vector3 far = eye + look * range;
                far.y = player.transform.position.y;
                return LNE_RaceVfxKit.GroundPoint(far);
            }
            catch { return LNE_RaceVfxKit.GroundPoint(projected); }
        }

        /// <summary>
        /// Plays the first clip found from CastClipNames; nothing plays if none is found.
        /// </summary>
        private static void PlayCast(Player player)
        {
            try
            {
                AnimationClip clip = LNE_RaceOneShotAnimation.FindClip(CastClipNames);
                if (clip != null) LNE_RaceOneShotAnimation.Play(player, clip, true, 1.2f, 0.08f, 0.2f, true);
            }
            catch { }
        }

        // -------------------------------------------------------------- HUD

        private static Sprite FillSprite()
        {
            // Creates the grace bar texture once and keeps it across scene loads.
            if (_fillSprite != null) return _fillSprite;
            Texture2D texture = new Texture2D(128, 16, TextureFormat.RGBA32, false) { name = "LNE_DarkElfGraceFill" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Brightness peaks at the vertical centre: row 8 gives about 0.97, rows 0 and
                    // 15 about 0.06.
                    float v = (y + 0.5f) / 16f;
                    float gradient = 1f - Mathf.Abs(v * 2f - 1f);
                    Color c = Color.Lerp(new Color(0.18f, 0.14f, 0.42f), new Color(0.72f, 0.78f, 1f), Mathf.Clamp01(gradient * 1.1f));
                    // Tiny stars over the fill.
                    float star = 0f;
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine stars about 13.7 px apart alternate between rows 5 and 11; each
                        // fades to nothing 2.2 px away by Manhattan distance.
                        float sx = 7f + i * 13.7f;
                        float sy = (i % 2 == 0) ? 5f : 11f;
                        float d = Mathf.Abs(x - sx) + Mathf.Abs(y - sy);
                        star = Mathf.Max(star, Mathf.Clamp01(1f - d / 2.2f));
                    }
                    pixels[y * 128 + x] = Color.Lerp(c, Color.white, star * 0.8f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            // GraceMax (100) doubles as the pixels-per-unit value here.
            _fillSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 16f), new Vector2(0.5f, 0.5f), GraceMax);
            UnityEngine.Object.DontDestroyOnLoad(_fillSprite);
            return _fillSprite;
        }

        /// <summary>
        /// Built once, when the game HUD exists, and left inactive until UpdateHud decides to show
        /// it.
        /// </summary>
        private static void EnsureHud()
        {
            if (_hud != null || Hud.instance == null) return;
            _hud = new GameObject("LNE_DarkElfGraceHUD");
            _hud.transform.SetParent(Hud.instance.transform, false);
            RectTransform root = _hud.AddComponent<RectTransform>();
            root.anchorMin = new Vector2(0.5f, 0f); root.anchorMax = new Vector2(0.5f, 0f);
            root.pivot = new Vector2(0.5f, 0f);
            root.sizeDelta = new Vector2(680f, 78f);
            root.anchoredPosition = new Vector2(0f, 150f);

            GameObject panel = HudRect(_hud.transform, "Panel", Vector2.zero, new Vector2(680f, 78f));
            Image pBg = panel.AddComponent<Image>();
            pBg.raycastTarget = false;
            pBg.color = new Color(0.030f, 0.030f, 0.090f, 0.90f);
            Outline pOutline = panel.AddComponent<Outline>();
            pOutline.effectColor = new Color(0.62f, 0.55f, 1f, 0.55f);
            pOutline.effectDistance = new Vector2(1f, -1f);

            _tierText = HudText(panel.transform, "Tier", new Vector2(-190f, 57f), new Vector2(260f, 14f), 11, new Color(0.78f, 0.74f, 1f, 1f));
            _graceText = HudText(panel.transform, "Grace", new Vector2(-190f, 39f), new Vector2(260f, 16f), 13, new Color(0.92f, 0.94f, 1f, 1f));

            // Grace bar.
            GameObject track = HudRect(panel.transform, "GraceTrack", new Vector2(-190f, 14f), new Vector2(262f, 22f));
            Image tBg = track.AddComponent<Image>();
            tBg.raycastTarget = false;
            tBg.color = new Color(0.03f, 0.03f, 0.10f, 0.95f);
            Outline tOutline = track.AddComponent<Outline>();
            tOutline.effectColor = new Color(0.70f, 0.70f, 1f, 0.85f);
            tOutline.effectDistance = new Vector2(1f, -1f);
            // A RectMask2D clips the fill 2 px inside the track so the sprite never draws over the
            // border.
            GameObject fillClip = HudStretch(track.transform, "GraceFillClip", new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fillClip.AddComponent<RectMask2D>();
            GameObject fill = HudStretch(fillClip.transform, "GraceFill", Vector2.zero, Vector2.zero);
            _fillRect = fill.GetComponent<RectTransform>();
            // The fill is anchored at the left edge; UpdateHud moves anchorMax.x to the grace
            // ratio to set its width.
            _fillRect.anchorMin = new Vector2(0f, 0f); _fillRect.anchorMax = new Vector2(0f, 1f);
            _fillRect.pivot = new Vector2(0f, 0.5f);
            _fillRect.offsetMin = Vector2.zero; _fillRect.offsetMax = Vector2.zero;
            _fill = fill.AddComponent<Image>();
            _fill.raycastTarget = false;
            _fill.sprite = FillSprite();
            _fill.color = Color.white;

            _statusText = HudText(panel.transform, "Status", new Vector2(-190f, 0f), new Vector2(260f, 12f), 10, new Color(0.82f, 0.82f, 1f, 1f));

            // Slot i uses key i / 2, and odd slots add "+" to mark the hold ability: slots 0 and 1
            // are the Nature key.
            for (int i = 0; i < 6; i++)
            {
                HudSlot(panel.transform, SlotNames[i], new Vector2(10f + i * 60f, 13f), LNE_DarkElfVfx.Icon(SlotIconIds[i]), Key(i / 2) + (i % 2 == 1 ? "+" : ""), out SlotIcons[i], out SlotStates[i]);
            }
            LNE_CompactRaceHud.Configure(_hud, "DarkForestElf");
            _hud.SetActive(false);
        }

        /// <summary>
        /// Refreshes at most 10 times per second, and hides the HUD for dead non-elves or when
        /// ShowHud is off.
        /// </summary>
        private static void UpdateHud(Player player, bool alive)
        {
            if (_hud == null || player == null || Time.time < _nextHud) return;
            _nextHud = Time.time + 0.1f;
            bool show = alive && Cfg(LNE_DarkForestElfConfig.ShowHud, true);
            if (_hud.activeSelf != show) _hud.SetActive(show);
            if (!show) return;

            int tier = GetBossTier(player);
            float ratio = Mathf.Clamp01(_grace / GraceMax);
            // At 40 grace the fill covers 40% of the track.
            if (_fillRect != null) _fillRect.anchorMax = new Vector2(ratio, 1f);
            if (_fill != null)
            {
                Color c = Color.Lerp(new Color(0.6f, 0.6f, 0.75f, 0.95f), Color.white, ratio);
                // A full bar pulses between its colour and a pale blue.
                if (ratio >= 0.999f) c = Color.Lerp(c, new Color(0.85f, 0.85f, 1f, 1f), Mathf.PingPong(Time.time * 2f, 1f) * HoldThreshold);
                _fill.color = c;
            }
            SetText(_graceText, T("GRACIA LUNAR  ", "LUNAR GRACE  ") + Mathf.FloorToInt(_grace) + " / " + 100);
            SetText(_tierText, T("GRACIA LUNAR · NIVEL ", "LUNAR GRACE · TIER ") + (tier + 1) + "\n"
                           + T("Recuperar flechas: ", "Arrow recovery: ") + Pct(Curve(LNE_DarkForestElfConfig.ArrowRecovery, DefArrowRecovery, tier))
                           + (tier >= TameUnlock ? T(" · Domesticar: ", " · Tame: ") + Pct(Curve(LNE_DarkForestElfConfig.TameChance, DefTameChance, tier)) : ""));

            // Only one state is shown, in priority order: meld, primed Lunar Arrow, lunar arrows
            // left, owl, then the regen rate and its sources.
            string status;
            if (_shadow) status = T("FUNDIDO CON LA SOMBRA", "SHADOWMELD");
            else if (_eluneUntil > Time.time) status = T("FLECHA LUNAR LISTA", "LUNAR ARROW READY");
            else if (_lunarLeft > 0 && _lunarUntil > Time.time) status = T("FLECHAS LUNARES: ", "LUNAR ARROWS: ") + _lunarLeft;
            else if (_owlUntil > Time.time) status = T("BÚHO VIGILANDO · ", "OWL WATCHING · ") + Mathf.CeilToInt(_owlUntil - Time.time) + " s";
            else status = "+" + _regenNow.ToString("0.#", CultureInfo.InvariantCulture) + "/s · " + _regenLabel;
            SetText(_statusText, status);

            // One slot per ability.
            int[] unlocks = { CalmUnlock, RootsUnlock, LunarUnlock, EluneUnlock, OwlUnlock, StarfallUnlock };
            float[] readies = { _calmReady, _rootsReady, _lunarReady, _eluneReady, _owlReady, _starReady };
            float[] costs = { Cost(LNE_DarkForestElfConfig.CalmCost, 20f, tier), Cost(LNE_DarkForestElfConfig.RootsCost, 30f, tier), Cost(LNE_DarkForestElfConfig.LunarCost, AbilityRange, tier), Cost(LNE_DarkForestElfConfig.EluneCost, 35f, tier), Cost(LNE_DarkForestElfConfig.OwlCost, AbilityRange, tier), Cost(LNE_DarkForestElfConfig.StarfallCost, 60f, tier) };
            for (int i = 0; i < 6; i++)
            {
                bool unlocked = tier >= unlocks[i];
                // A slot counts as active while its ability is running; Calm and Roots have no
                // such state.
                bool live = (i == 2 && _lunarLeft > 0 && _lunarUntil > Time.time) || (i == 3 && _eluneUntil > Time.time) || (i == 4 && _owlUntil > Time.time) || (i == 5 && _starfall != null);
                string name = Key(i / 2) + (i % 2 == 1 ? T(" MANT", " HOLD") : "");
                SetText(SlotStates[i], name + "\n" + (!unlocked ? T("BLOQ", "LOCK") : live ? T("ACTIVA", "ACTIVE") : Cooldown(readies[i])));
                // Locked slots are faint, active ones pulse, and others are fully opaque only when
                // off cooldown and affordable.
                SetAlpha(SlotIcons[i], !unlocked ? 0.28f : live ? 0.7f + HoldThreshold * Mathf.PingPong(Time.time * 3f, 1f) : (Time.time >= readies[i] && _grace >= costs[i]) ? 1f : 0.55f);
            }
        }

        /// <summary>
        /// Shows whole seconds rounded up, or READY once less than 0.05 s remains.
        /// </summary>
        private static string Cooldown(float readyAt)
        {
            float remaining = readyAt - Time.time;
            return remaining > 0.05f ? Mathf.CeilToInt(remaining) + "s" : T("LISTO", "READY");
        }

        /// <summary>
        /// Logs only the first HUD error per session, so a per-frame failure doesn't flood the log.
        /// </summary>
        private static void WarnHud(Exception ex)
        {
            if (_hudWarned) return;
            _hudWarned = true;
            UnityEngine.Debug.LogWarning("[LNE DarkElf] HUD: " + ex.Message);
        }

        /// <summary>
        /// The anchor and pivot sit at bottom centre, so positions are offsets from the parent's
        /// bottom middle.
        /// </summary>
        private static GameObject HudRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform r = go.AddComponent<RectTransform>();
            r.anchorMin = new Vector2(0.5f, 0f); r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.anchoredPosition = position; r.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Stretches to fill the parent, inset by the given offsets.
        /// </summary>
        private static GameObject HudStretch(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform r = go.AddComponent<RectTransform>();
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = offsetMin; r.offsetMax = offsetMax;
            return go;
        }

        private static Text HudText(Transform parent, string name, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            GameObject go = HudRect(parent, name, position, size);
            Text text = go.AddComponent<Text>();
            text.raycastTarget = false;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize; text.fontStyle = FontStyle.Bold; text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            Outline o = go.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.92f);
            o.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        private static void HudSlot(Transform parent, string name, Vector2 position, Sprite sprite, string key, out Image icon, out Text state)
        {
            GameObject go = HudRect(parent, name, position, new Vector2(56f, 52f));
            Image back = go.AddComponent<Image>();
            back.raycastTarget = false;
            back.color = new Color(0.03f, 0.03f, 0.09f, 0.16f);
            GameObject iconGo = HudRect(go.transform, "Icon", new Vector2(0f, 12f), new Vector2(40f, 38f));
            icon = iconGo.AddComponent<Image>();
            icon.raycastTarget = false; icon.preserveAspect = true;
            icon.sprite = sprite;
            state = HudText(go.transform, "State", Vector2.zero, new Vector2(56f, 18f), 9, new Color(0.92f, 0.92f, 1f, 0.98f));
            state.text = key + "\n" + T("LISTO", "READY");
        }

        /// <summary>
        /// Assigns only on change, so unchanged text causes no UI rebuild.
        /// </summary>
        private static void SetText(Text text, string value) { if (text != null && text.text != value) text.text = value; }

        private static void SetAlpha(Image image, float alpha)
        {
            if (image == null) return;
            Color c = image.color; c.a = Mathf.Clamp01(alpha); image.color = c;
        }

        /// <summary>
        /// Any open chat, console, menu, text input, inventory or map, or the race panel flag,
        /// blocks ability keys; each check has its own try so one failure doesn't skip the rest.
        /// </summary>
        private static bool GameplayInputBlocked()
        {
            try
            {
                if (LNE_RacePanelGameplayInputBlock.BlocksGameplay) return true;
            }
            catch { }
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            }
            catch { }
            try
            {
                if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return true;
            }
            catch { }
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true;
            }
            catch { }
            try
            {
                if (Minimap.IsOpen()) return true;
            }
            catch { }
            return false;
        }

        // -------------------------------------------------------------- Guide

        private static string T(string spanish, string english) { return LNE_Localization.Select(spanish, english); }
        private static string Rich(string value, string color) { return "<color=" + color + ">" + value + "</color>"; }
        private static string Value(string value) { return Rich(value, "#C9C2FF"); }
        private static string Section(string value) { return "<b>" + Rich(value, "#A99BFF") + "</b>"; }
        /// <summary>
        /// Turns a fraction into a whole percent through GraceMax: 0.15 → "15%".
        /// </summary>
        private static string Pct(float value) { return Mathf.RoundToInt(value * GraceMax) + "%"; }

        /// <summary>
        /// Builds the rich-text guide from live config, tier and grace, so it shows what currently
        /// applies, cost scaling included.
        /// </summary>
        internal static string Guide(Player player)
        {
            int tier = GetBossTier(player);
            int unlocked = 0;
            // Counts all boss sources, while tier comes from GetBossTier's mask.
            for (int i = 0; i < BossTokens.Length; i++) { if (HasBoss(player, i)) unlocked++; }

            System.Text.StringBuilder text = new System.Text.StringBuilder(5200);
            string v = Key(1).ToString();
            string b = Key(2).ToString();

            text.AppendLine("<b>" + Rich(T("GRACIA LUNAR", "LUNAR GRACE"), "#C9C2FF") + "</b>");
            text.AppendLine(Rich(T("Hijos de la luna y guardianes del bosque, los elfos del bosque oscuro cazan en silencio bajo la luz de la luna. Se funden con la sombra hasta desaparecer y la luna guía cada flecha.", "Children of the moon and keepers of the forest, the Dark Forest Elves hunt in silence under the moonlight. They melt into the shadow until they vanish and the moon guides every arrow."), "#DCD8F2"));
            text.AppendLine(T("Nivel", "Tier") + ": " + Value((tier + 1) + " / 9") + " | " + T("Jefes personales", "Personal bosses") + ": " + Value(unlocked + " / 8") + " | " + T("Poder", "Power") + ": " + Value("x" + LNE_RaceProgression.AbilityPower(tier).ToString("0.##", CultureInfo.InvariantCulture)));
            text.AppendLine();

            text.AppendLine(Section(T("GRACIA LUNAR", "LUNAR GRACE")) + " " + Value(Mathf.FloorToInt(_grace) + " / " + 100));
            text.AppendLine("• " + Value("+" + N(Cfg(LNE_DarkForestElfConfig.RegenBase, 0.4f)) + "/s") + T(", más ", ", plus ") + Value("+" + N(Cfg(LNE_DarkForestElfConfig.RegenNight, 1f)) + "/s") + T(" de noche, ", " at night, ") + Value("+" + N(Cfg(LNE_DarkForestElfConfig.RegenForest, 0.4f)) + "/s") + T(" en praderas, selva negra y tierras brumosas y ", " in the meadows, black forest and mistlands and ") + Value("+" + N(Cfg(LNE_DarkForestElfConfig.RegenShadow, 0.5f)) + "/s") + T(" en las sombras.", " in the shadows."));
            text.AppendLine();

            text.AppendLine(Section(T("HIJOS DE LA LUNA (pasivas)", "CHILDREN OF THE MOON (passives)")));
            text.AppendLine("• " + T("Fundido con la sombra: quieto ", "Shadowmeld: standing still for ") + Value(N(Cfg(LNE_DarkForestElfConfig.ShadowStill, 1f)) + " s") + T(" bajo una sombra (techo, árboles, una casa o una roca que tape el sol) o de noche en cualquier lugar, desapareces: los monstruos no te ven (salvo a ", " under a shadow (a roof, trees, a house or a rock blocking the sun) or anywhere at night, you vanish: monsters cannot see you (except within ") + Value(N(Cfg(LNE_DarkForestElfConfig.ShadowNoticeRadius, 1.5f)) + " m") + T(") y los otros jugadores no ven ni tu cuerpo, ni tu nombre, ni tu vida. Un fuego encendido a menos de ", ") and other players see neither your body, nor your name, nor your health. A burning fire within ") + Value(N(Cfg(LNE_DarkForestElfConfig.ShadowFireRadius, 7f)) + " m") + T(" o una antorcha en la mano te delatan. Si te mueves apareces al instante, y tu primer golpe al salir hace ", " or a torch in your hand gives you away. If you move you appear at once, and your first hit when you come out deals ") + Value("+" + Pct(Cfg(LNE_DarkForestElfConfig.ShadowBonus, 0.30f))) + ".");
            text.AppendLine("• " + T("Domador: con un elfo cerca los animales se domestican ", "Tamer: with an elf nearby animals tame ") + Value("x" + N(Cfg(LNE_DarkForestElfConfig.TameSpeed, 2f))) + T(" más rápido.", " faster."));
            text.AppendLine("• " + T("Hija de la noche: de noche, aguante x", "Daughter of the night: at night, stamina x") + Value(Cfg(LNE_DarkForestElfConfig.NightStamina, 1.15f).ToString("0.##", CultureInfo.InvariantCulture)) + T(" y flechas ", " and arrows ") + Value("+" + Pct(Cfg(LNE_DarkForestElfConfig.NightBowDamage, 0.10f))) + ".");
            text.AppendLine("• " + T("Recuperar flechas: ", "Arrow recovery: ") + Value(Pct(Curve(LNE_DarkForestElfConfig.ArrowRecovery, DefArrowRecovery, tier))) + T(" de que la flecha que pega vuelva a tu carcaj.", " chance that an arrow that hits returns to your quiver."));
            text.AppendLine();

            string calm = T("Apuntas a un animal domesticable: deja de pelear ", "Aim at a tameable animal: it stops fighting for ") + Value(N(Cfg(LNE_DarkForestElfConfig.CalmSeconds, 20f)) + " s") + T(" (hasta que algo lo hiera). ", " (until something hurts it). ");
            calm += tier >= TameUnlock ? T("Además tiene ", "It also has a ") + Value(Pct(Curve(LNE_DarkForestElfConfig.TameChance, DefTameChance, tier))) + T(" de quedar domesticado (hasta +", " chance to be tamed (up to +") + Value(Pct(Cfg(LNE_DarkForestElfConfig.TameFedBonus, 0.2f))) + T(" si ya lo venías alimentando). ", " if you had been feeding it). ")
                                    : T("Desde Moder puede quedar domesticado. ", "From Moder it may become tamed. ");
            calm += T("Costo: ", "Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.CalmCost, 20f, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.CalmCooldown, 10f)) + " s") + ".";
            AppendUpgrade(text, tier, CalmUnlock, T("CALMAR A LA BESTIA", "CALM THE BEAST") + " " + Rich("[" + Key(0) + "]", "#E2DCFF"), calm);

            AppendUpgrade(text, tier, RootsUnlock, T("RAÍCES ENREDADORAS", "ENTANGLING ROOTS") + " " + Rich("[" + Key(0) + T(" mantener]", " hold]"), "#E2DCFF"),
                T("Raíces brotan bajo el enemigo que apuntas: no se mueve por ", "Roots burst under the enemy you aim at: it cannot move for ") + Value(N(Curve(LNE_DarkForestElfConfig.RootsSeconds, DefRootsSeconds, tier)) + " s") + T(" (la mitad a jefes y jugadores) y recibe ", " (half on bosses and players) and takes ") + Value(N(Power(player, Cfg(LNE_DarkForestElfConfig.RootsDamage, 4f))) + "/s") + ". " + T("Costo: ", "Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.RootsCost, 30f, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.RootsCooldown, 18f)) + " s") + ".");

            AppendUpgrade(text, tier, LunarUnlock, T("FLECHAS LUNARES", "LUNAR ARROWS") + " " + Rich("[" + v + "]", "#E2DCFF"),
                T("Tus próximas ", "Your next ") + Value(N(Cfg(LNE_DarkForestElfConfig.LunarArrows, 5f))) + T(" flechas (30 s) brillan con luz de luna: ", " arrows (30 s) shine with moonlight: ") + Value("+" + N(Power(player, Cfg(LNE_DarkForestElfConfig.LunarDamage, 8f)))) + T(" de daño espiritual y frenan ", " spirit damage and slow by ") + Value(Pct(Cfg(LNE_DarkForestElfConfig.LunarSlow, 0.2f))) + ". " + T("Costo: ", "Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.LunarCost, AbilityRange, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.LunarCooldown, 20f)) + " s") + ".");

            AppendUpgrade(text, tier, EluneUnlock, T("FLECHA LUNAR", "LUNAR ARROW") + " " + Rich("[" + v + T(" mantener]", " hold]"), "#E2DCFF"),
                T("Tu próximo disparo es una flecha lunar: ", "Your next shot is a lunar arrow: ") + Value("+" + N(Power(player, Cfg(LNE_DarkForestElfConfig.EluneDamage, 20f)))) + T(" de daño espiritual y aturde 1 s más 1 s cada 10 m que vuele (hasta ", " spirit damage and stuns 1 s plus 1 s every 10 m it flies (up to ") + Value(N(Cfg(LNE_DarkForestElfConfig.EluneMaxStun, 4f)) + " s") + T("; la mitad a jefes y jugadores). Costo: ", "; half on bosses and players). Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.EluneCost, 35f, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.EluneCooldown, 25f)) + " s") + ".");

            AppendUpgrade(text, tier, OwlUnlock, T("BÚHO CENTINELA", "SENTINEL OWL") + " " + Rich("[" + b + "]", "#E2DCFF"),
                T("Un búho de luz vuela donde miras (hasta ", "An owl of light flies where you look (up to ") + Value(N(Cfg(LNE_DarkForestElfConfig.OwlRange, 60f)) + " m") + T(") y vigila ", ") and watches for ") + Value(N(Curve(LNE_DarkForestElfConfig.OwlSeconds, DefOwlSeconds, tier)) + " s") + T(": los enemigos a ", ": enemies within ") + Value(N(Cfg(LNE_DarkForestElfConfig.OwlRadius, 35f)) + " m") + T(" aparecen en tu minimapa (en vivo) y con una marca sobre la cabeza. Costo: ", " show up on your minimap (live) and with a mark over their heads. Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.OwlCost, AbilityRange, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.OwlCooldown, 40f)) + " s") + ".");

            AppendUpgrade(text, tier, AuraUnlock, T("AURA DE PUNTERÍA", "TRUESHOT AURA"),
                T("Tú y los aliados a ", "You and allies within ") + Value(N(Cfg(LNE_DarkForestElfConfig.AuraRadius, 15f)) + " m") + T(" hacen ", " deal ") + Value("+" + Pct(Cfg(LNE_DarkForestElfConfig.AuraBowDamage, 0.10f))) + T(" de daño con arco.", " bow damage."));

            AppendUpgrade(text, tier, StarfallUnlock, T("LLUVIA DE ESTRELLAS", "STARFALL") + " " + Rich("[" + b + T(" mantener]", " hold]"), "#E2DCFF"),
                T("Caen estrellas a tu alrededor (", "Stars fall around you (") + Value(N(Cfg(LNE_DarkForestElfConfig.StarfallRadius, 10f)) + " m") + T(") durante ", ") for ") + Value(N(Cfg(LNE_DarkForestElfConfig.StarfallSeconds, 4f)) + " s") + T(": cada una hace ", ": each one deals ") + Value(N(Power(player, Cfg(LNE_DarkForestElfConfig.StarDamage, 10f)))) + T(" de daño espiritual donde cae. Costo: ", " spirit damage where it lands. Cost: ") + Value(N(Cost(LNE_DarkForestElfConfig.StarfallCost, 60f, tier))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_DarkForestElfConfig.StarfallCooldown, 90f)) + " s") + ".");

            text.AppendLine();
            text.AppendLine(Section(T("PROGRESIÓN DE LA GRACIA", "GRACE PROGRESSION")));
            string[] names = { "Eikthyr", T("El Sabio", "The Elder"), T("Tuétano", "Bonemass"), "Moder", "Yagluth", T("La Reina", "The Queen"), "Fader", "Deep North" };
            string[] gains = {
                T("Calmar a la bestia [" + Key(0) + "].", "Calm the Beast [" + Key(0) + "]."),
                T("Raíces enredadoras [" + Key(0) + " mantener].", "Entangling Roots [" + Key(0) + " hold]."),
                T("Flechas lunares [" + v + "].", "Lunar Arrows [" + v + "]."),
                T("Búho centinela [" + b + "] y la chance de domesticar.", "Sentinel Owl [" + b + "] and the chance to tame."),
                T("Flecha lunar [" + v + " mantener].", "Lunar Arrow [" + v + " hold]."),
                T("Aura de puntería y más flechas recuperadas.", "Trueshot Aura and more arrows recovered."),
                T("Lluvia de estrellas [" + b + " mantener].", "Starfall [" + b + " hold]."),
                T("La gracia completa: todo cuesta menos y más chance de domesticar.", "The full grace: everything costs less and a higher tame chance.")
            };
            for (int i = 0; i < names.Length; i++)
            {
                bool earned = HasBoss(player, i);
                text.AppendLine("• " + Rich(names[i] + " — " + (earned ? T("Completado", "Completed") : T("Pendiente", "Pending")), earned ? "#C9C2FF" : "#8E8AA8") + ": " + gains[i]);
            }
            return text.ToString();
        }

        /// <summary>
        /// An unlock of 0 gets a LOCKED tag without a boss name; BossName covers 1 and up.
        /// </summary>
        private static void AppendUpgrade(System.Text.StringBuilder text, int tier, int unlock, string title, string body)
        {
            bool unlocked = tier >= unlock;
            string blocked = unlock > 0 ? T(" (despierta con ", " (awakens with ") + BossName(unlock) + ")" : "";
            text.AppendLine(Section(title) + (unlocked ? "" : " " + Rich(T("BLOQUEADO", "LOCKED") + blocked, "#837E9E")));
            text.AppendLine("• " + body);
        }

        /// <summary>
        /// Tier 8 and any other value outside 1–7 fall to the default name.
        /// </summary>
        private static string BossName(int tier)
        {
            switch (tier) { case 1: return "Eikthyr"; case 2: return T("El Sabio", "The Elder"); case 3: return T("Tuétano", "Bonemass"); case 4: return "Moder"; case 5: return "Yagluth"; case 6: return T("La Reina", "The Queen"); case 7: return "Fader"; default: return "Deep North"; }
        }

        /// <summary>
        /// Tried in order by LNE_RaceOneShotAnimation.FindClip.
        /// </summary>
        private static readonly string[] CastClipNames =
        {
            "LNE_HighElf_ArcaneRelease", "LNE_Draenei_NaaruCast",
            "HumanM@MagicAttackDirect1H01_L", "HumanM_MagicAttackDirect1H01_L"
        };

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Gives each new player a relay component as soon as it wakes.
            /// </summary>
            private static void Postfix(Player __instance) { EnsureRelay(__instance); }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Remote players only get shadow hiding applied; the local player runs the full loop
            /// and the world tick, each guarded so one failing doesn't stop the other.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                EnsureRelay(__instance);
                if (__instance != Player.m_localPlayer)
                {
                    try { UpdateRemoteShadow(__instance); } catch { }
                    return;
                }
                try { UpdateLocal(__instance); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE DarkElf] " + ex.Message); }
                try { TickWorld(__instance); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE DarkElf] Mundo: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerOnDestroyPatch
        {
            /// <summary>
            /// Clears the elf cache for any player. For the local player it saves grace first, then
            /// resets keys, meld, owl, roots, starfall and publish state for the next character.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                ElfCache.Remove(__instance);
                ElfCacheUntil.Remove(__instance);
                if (__instance != Player.m_localPlayer) return;
                SaveGrace(__instance);
                _loadedFor = null;
                for (int i = 0; i < 3; i++) KeyDown[i] = -1f;
                SetShadow(__instance, false);
                ClearOwl();
                Rootings.Clear();
                _starfall = null;
                _pubShadow = _pubAura = -1;
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            /// <summary>
            /// Death ends the meld, any primed or remaining lunar shots, a running stun and the
            /// starfall. Roots and the owl are left to their own expiry checks.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                SetShadow(__instance, false);
                _lunarLeft = 0;
                _eluneUntil = 0f;
                _stunUntil = 0f;
                _starfall = null;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StunAttackPatch
        {
            /// <summary>
            /// While the local player is stunned, attacks are refused and the original StartAttack
            /// is skipped.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (_stunUntil <= Time.time || __instance != Player.m_localPlayer) return true;
                __result = false;
                return false;
            }
        }

        // --------------------------------------------------------------- World

        private static void TickWorld(Player local)
        {
            // Walks backwards so RemoveAt doesn't skip entries; dead, destroyed or expired roots
            // are dropped.
            for (int i = Rootings.Count - 1; i >= 0; i--)
            {
                Rooting r = Rootings[i];
                if (r.Target == null || r.Target.IsDead() || Time.time >= r.Until)
                {
                    Rootings.RemoveAt(i);
                }
                else if (Time.time >= r.NextTick)
                {
                    // After the first tick at 0.5 s, roots deal damage every 1 s; a 4 s root
                    // therefore ticks about 4 times.
                    r.NextTick = Time.time + 1f;
                    if (r.Damage > 0f && CanDamage(local, r.Target)) Hit(local, r.Target, r.Target.GetCenterPoint(), r.Damage, 0f);
                }
            }
            if (_starfall != null)
            {
                if (Time.time >= _starfall.Until || local.IsDead()) _starfall = null;
                else
                {
                    // Catches up in a loop, so a long frame spawns every star due since the last
                    // tick. At 0.15 s spacing a 4 s fall spawns about 26 stars.
                    while (_starfall != null && Time.time >= _starfall.NextStar)
                    {
                        _starfall.NextStar += 0.15f;
                        Vector3 impact = LNE_DarkElfStarfall.NextPoint(_starfall.Random, _starfall.Center, _starfall.Radius);
                        // Damage lands 0.35 s after each star is spawned, through PendingStars.
                        StarImpactLater(local, impact, _starfall.Damage);
                    }
                }
            }
            // Each due star hits every damageable character within 1.9 m once, as spirit damage.
            for (int i = PendingStars.Count - 1; i >= 0; i--)
            {
                PendingStar star = PendingStars[i];
                if (Time.time < star.At) continue;
                PendingStars.RemoveAt(i);
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == (Character)local || c.IsDead() || !CanDamage(local, c)) continue;
                    if ((c.transform.position - star.Point).sqrMagnitude <= 1.9f * 1.9f) Hit(local, c, c.GetCenterPoint(), 0f, star.Damage);
                }
            }

            // The owl and aura run at most every 0.25 s; roots and stars above run every frame.
            if (Time.time < _nextWorld) return;
            _nextWorld = Time.time + 0.25f;
            UpdateOwl(local);

            // Aura: any player in range who publishes the aura grants it for 1.2 s.
            if (Time.time >= _nextAura)
            {
                _nextAura = Time.time + 0.5f;
                float radius = Mathf.Max(1f, Cfg(LNE_DarkForestElfConfig.AuraRadius, 15f));
                // One aura-publishing player in range, the local player included, is enough; the
                // 1.2 s effect is refreshed every 0.5 s, so it lasts about 1.2 s after leaving
                // range.
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null || other.IsDead()) continue;
                    bool elf = false;
                    try { elf = other.m_nview != null && other.m_nview.IsValid() && other.m_nview.GetZDO().GetBool(AuraHash, false); } catch { }
                    if (elf && (other.transform.position - local.transform.position).sqrMagnitude <= radius * radius)
                    {
                        ApplyEffect(local, AuraEffect(), 1.2f);
                        break;
                    }
                }
            }

            // The calm and stun maps are swept only once they grow past 64 entries.
            if (Calmed.Count > 64) Sweep(Calmed);
            if (Stunned.Count > 64) Sweep(Stunned);
        }

        /// <summary>
        /// Schedules the impact for 0.35 s later instead of applying it now.
        /// </summary>
        private static void StarImpactLater(Player local, Vector3 point, float damage) { PendingStars.Add(new PendingStar { Point = point, At = Time.time + 0.35f, Damage = damage }); }

        // --------------------------------------------------------------- Hits

        /// <summary>Damage from the local caster; remote players receive it
        /// through their owner's RPC.</summary>
        private static void Hit(Player owner, Character target, Vector3 point, float pierce = 0f, float spirit = 0f)
        {
            // Builds an unblockable, undodgeable hit with no push and 0.2 stagger, aimed from the
            // owner toward the target centre, using pierce and spirit only.
            Vector3 dir = target.GetCenterPoint() - owner.transform.position;
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up,
                m_pushForce = 0f,
                m_backstabBonus = 1f,
                m_staggerMultiplier = 0.2f,
                m_skill = Skills.SkillType.Bows,
                m_dodgeable = false,
                m_blockable = false
            };
            hit.m_damage.m_pierce = pierce;
            hit.m_damage.m_spirit = spirit;
            hit.SetAttacker(owner);
            Route(target, hit);
        }

        /// <summary>
        /// Damage to another player goes by RPC to that player's owner; if there is no owner or the
        /// RPC throws, it falls back to Damage on this client.
        /// </summary>
        private static void Route(Character target, HitData hit)
        {
            Player otherPlayer = target as Player;
            if (otherPlayer != null && otherPlayer != Player.m_localPlayer && otherPlayer.m_nview != null && otherPlayer.m_nview.IsValid())
            {
                try
                {
                    long owner = otherPlayer.GetOwner();
                    if (owner != 0L)
                    {
                        otherPlayer.m_nview.InvokeRPC(owner, "RPC_Damage", hit);
                        return;
                    }
                }
                catch { }
            }
            target.Damage(hit);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class ShotPatch
        {
            /// <summary>
            /// Runs after every projectile's Setup; OnShot filters for the local player's bow
            /// shots.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                try { OnShot(__instance, owner, item, ammo); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE DarkElf] Flecha: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ShotHitPatch
        {
            /// <summary>
            /// Tracked entries are removed before processing, so each arrow is handled once even if
            /// OnHit runs again.
            /// </summary>
            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
            {
                Shot shot;
                if (Shots.Count == 0 || __instance == null || !Shots.TryGetValue(__instance, out shot)) return;
                Shots.Remove(__instance);
                try { OnShotHit(shot, collider, hitPoint); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE DarkElf] Impacto: " + ex.Message); }
            }
        }

        // -------------------------------------------------------------- HUD

        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class ShadowHudPatch
        {
            /// <summary>
            /// Hides the enemy HUD of other players who are melded, when player hiding is enabled.
            /// </summary>
            private static void Postfix(Character c, ref bool __result)
            {
                if (!__result) return;
                Player other = c as Player;
                if (other == null || other == Player.m_localPlayer) return;
                try { if (Cfg(LNE_DarkForestElfConfig.ShadowHidePlayers, true) && IsShadowed(other)) __result = false; }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class OwlPinSizePatch
        {
            /// <summary>
            /// Shrinks owl pins to half size after every minimap pin update.
            /// </summary>
            private static void Postfix()
            {
                foreach (Minimap.PinData pin in OwlPins.Values)
                {
                    if (pin != null && pin.m_uiElement != null) pin.m_uiElement.localScale = Vector3.one * 0.5f;
                }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class TargetPatch
        {
            /// <summary>
            /// For a calmed AI both senses are turned off and its targets dropped; an expired, dead
            /// or calmed entry is removed on the next update.
            /// </summary>
            private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                if (__instance == null) return;
                float until;
                if (Calmed.Count > 0 && Calmed.TryGetValue(__instance, out until))
                {
                    if (Time.time < until && __instance.m_character != null && !__instance.m_character.IsDead())
                    {
                        Release(__instance);
                        canSeeTarget = canHearTarget = false;
                        return;
                    }
                    Calmed.Remove(__instance);
                }
                Player player = __instance.m_targetCreature as Player;
                if (player == null) return;
                float notice = Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.ShadowNoticeRadius, 1.5f));
                // A melded player is dropped as target unless within the notice radius: with 1.5
                // m, a player 1.4 m away stays targeted.
                if (IsShadowed(player) && (player.transform.position - __instance.transform.position).sqrMagnitude > notice * notice)
                {
                    Release(__instance);
                    canSeeTarget = canHearTarget = false;
                }
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class StunAIPatch
        {
            /// <summary>
            /// Skips UpdateAI while stunned and stops movement; the entry is removed once the time
            /// passes or the creature dies.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                float until;
                if (Stunned.Count == 0 || __instance == null || !Stunned.TryGetValue(__instance, out until)) return true;
                if (Time.time >= until || __instance.m_character == null || __instance.m_character.IsDead())
                {
                    Stunned.Remove(__instance);
                    return true;
                }
                try { __instance.StopMoving(); } catch { }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ProvokePatch
        {
            /// <summary>
            /// Positive damage to an owned creature ends its calm, so it fights back at once.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance is Player) return;
                try
                {
                    if (!Owned(__instance)) return;
                    if (hit.GetTotalDamage() > 0f)
                    {
                        MonsterAI ai = __instance.GetBaseAI() as MonsterAI;
                        if (ai != null) Calmed.Remove(ai);
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ShadowStrikePatch
        {
            /// <summary>
            /// Consumes the shadow-strike window on the local player's first positive-damage hit on
            /// another character: with 0.30 the hit deals 1.3×.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || _shadowBonusUntil <= Time.time) return;
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker != Player.m_localPlayer || __instance == (Character)attacker || hit.GetTotalDamage() <= 0f) return;
                _shadowBonusUntil = 0f;
                hit.ApplyModifier(1f + Mathf.Max(0f, Cfg(LNE_DarkForestElfConfig.ShadowBonus, 0.30f)));
                LNE_DarkElfVfx.ShadowStrike(hit.m_point);
            }
        }

        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static class TamingSpeedPatch
        {
            /// <summary>
            /// Any living elf within 15 m multiplies the taming time credited per tick, 2× by
            /// default; the check uses the 1 s elf cache.
            /// </summary>
            private static void Prefix(Tameable __instance, ref float time)
            {
                if (__instance == null || time <= 0f) return;
                try
                {
                    Vector3 origin = __instance.transform.position;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player != null && !player.IsDead() && (player.transform.position - origin).sqrMagnitude <= 15f * 15f && IsElfCached(player))
                        {
                            time = time * Mathf.Max(1f, Cfg(LNE_DarkForestElfConfig.TameSpeed, 2f));
                            return;
                        }
                    }
                }
                catch { }
            }
        }
    }
}
