/*
 * Runs an Orc "Fury" resource for players whose current race prefab is one of the three supported
 * orc prefabs. Harmony patches on damage, blocking, stamina and speed feed Fury into a per-player
 * OrcFuryController and apply its bonuses and penalties. The controller keeps Fury in both the
 * player's custom data and the ZDO, runs decay and the timers for war, fatigue and the armed
 * Demolisher, reads the V and H keys, and draws a HUD for the local player. Owners publish war
 * tier, Demolisher and fatigue flags to the ZDO so every nearby client can show the matching aura
 * and effects. Boss progress, read from custom-data keys, raises a tier that scales costs,
 * durations, wave size and cooldowns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ObleTo.Systems;

namespace ObleTo
{
    /// <summary>
    /// Needed so Harmony scans this class; the nested patch classes carry their own targets.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_OrcFurySystem
    {
        /// <summary>
        /// Prefab names compared case-insensitively against the cleaned race prefab; these three
        /// are the only ones treated as orcs.
        /// </summary>
        private const string GreenOrcPrefab = "LNE_Orcoverde";
        private const string TraditionalOrcPrefab = "LNE_Orctraditional";
        private const string UrukHaiPrefab = "LNE_OrcoUrukai";
        /// <summary>
        /// Custom-data key under which SetFury stores Fury as an invariant-culture string.
        /// </summary>
        private const string FuryKey = "LNE_OrcFury";
        /// <summary>
        /// ZDO float key that carries Fury to other clients and that ReadFury falls back to.
        /// </summary>
        private const string FuryZdoKey = "LNE_OrcFuryAmount";
        private const string FerocityReadyKey = "LNE_OrcFerocityReady";
        private const string WarcryIconFile = "LNE_OrcWarcryIcon_v5.png";
        private const string DemolisherIconFile = "LNE_OrcDemolisherIcon_v5.png";
        private const string PanelFrameFile = "LNE_OrcFuryPanelFrame_v2.png";
        private const string PanelInnerFile = "LNE_OrcFuryPanelInner_v1.png";
        private const string BarFillFile = "LNE_OrcFuryBarFill_v3.png";
        /// <summary>
        /// Used when the server config entry is missing; GetMaximumFury still raises it to at least
        /// 1.
        /// </summary>
        private const float DefaultMaximum = 100f;
        private const float DefaultDecayDelay = 8f;
        private const float DefaultDecayRate = 5f;
        private const float DefaultDemolisherCost = 30f;
        private const float DefaultDemolisherTimeout = 8f;

        /// <summary>
        /// Set only around the wave's own Damage call so the Damage patch and ApplyDemolisherWave
        /// ignore the hits the wave makes, which stops a wave from starting another wave or earning
        /// Fury.
        /// </summary>
        [ThreadStatic]
        private static bool _applyingWave;

        /// <summary>Where each wave lands inside the roar clip.</summary>
        private static float[] RoarWaveTimes(AnimationClip clip)
        {
            // The match is a substring test on the lowercased clip name, and the first match wins;
            // a null clip gives an empty name and lands on the default.
            string n = clip != null ? clip.name.ToLowerInvariant() : "";
            if (n.Contains("roar1")) return new[] { 1.05f };
            if (n.Contains("roar2")) return new[] { 0.60f };
            if (n.Contains("roar3")) return new[] { 0.20f };
            // This clip gets two entries, so RoarWaves spawns two waves from one roar.
            if (n.Contains("roar4")) return new[] { 0.45f, 1.70f };
            return new[] { 0.15f };   // unknown roar -- still a wave
        }

        /// <summary>
        /// Depends only on the race prefab, not on the controller, so it also works before a
        /// controller has run Update.
        /// </summary>
        internal static bool IsSupportedOrc(Player player)
        {
            string prefab = GetCurrentRacePrefab(player);
            return IsSupportedOrcPrefab(prefab);
        }

        /// <summary>
        /// Passing -1 selects the "fill to maximum" path of the overload below.
        /// </summary>
        internal static bool TryFillFuryForAdmin(Player player, out float maximum)
        {
            return TryFillFuryForAdmin(player, -1f, out maximum);
        }

        /// <summary>
        /// Returns false for a missing controller or a non-orc, but maximum is still set to the
        /// configured maximum.
        /// </summary>
        internal static bool TryFillFuryForAdmin(Player player, float amount, out float maximum)
        {
            maximum = GetMaximumFury();
            OrcFuryController controller = GetController(player);
            if (controller == null || !controller.IsOrc)
                return false;

            // A non-negative amount is clamped into 0..maximum and becomes the new Fury; for
            // example, with a maximum of 100, an amount of 150 sets 100 and 40 sets 40. A negative
            // amount leaves the maximum as the target.
            if (amount >= 0f)
                maximum = Mathf.Clamp(amount, 0f, maximum);
            // Sets Fury directly, with no throttle or health multiplier, and pulses the HUD.
            controller.SetFury(maximum, true);
            return true;
        }

        internal static float GetFuryForCompendium(Player player)
        {
            OrcFuryController controller = GetController(player);
            // Prefers the live controller value; for non-orcs it reads whatever is stored in
            // custom data or the ZDO.
            return controller != null && controller.IsOrc ? controller.Fury : ReadFury(player);
        }

        internal static int GetBossTierForCompendium(Player player)
        {
            return GetBossTier(player);
        }

        private static bool IsSupportedOrcPrefab(string prefab)
        {
            // Case-insensitive, so "lne_orcoverde" also counts; an empty or null prefab never
            // matches.
            return string.Equals(prefab, GreenOrcPrefab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, TraditionalOrcPrefab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, UrukHaiPrefab, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries three sources in order: the cached custom-data value, the equipped race item's
        /// drop prefab, then the race string in the ZDO. The first non-blank result wins, each step
        /// is wrapped so a failure falls through to the next, and "" means no race was found.
        /// </summary>
        private static string GetCurrentRacePrefab(Player player)
        {
            if (player == null)
                return "";

            try
            {
                if (player.m_customData != null
                    && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string cached)
                    && !string.IsNullOrWhiteSpace(cached))
                    return CleanName(cached);
            }
            catch { }

            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                if (equipment?.CurrentRaceItem?.m_dropPrefab != null)
                    return CleanName(equipment.CurrentRaceItem.m_dropPrefab.name);
            }
            catch { }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string raceHash = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (!string.IsNullOrWhiteSpace(raceHash))
                        return CleanName(raceHash);
                }
            }
            catch { }

            return "";
        }

        private static string CleanName(string value)
        {
            string result = (value ?? "").Trim();
            // Strips Unity's "(Clone)" suffix, which is 7 characters, so "LNE_Orcoverde(Clone)"
            // becomes "LNE_Orcoverde" and matches the prefab constants.
            if (result.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                result = result.Substring(0, result.Length - 7).Trim();
            return result;
        }

        /// <summary>
        /// Creates the component on first request, so every caller that passes a live player gets a
        /// controller; only a null player yields null.
        /// </summary>
        private static OrcFuryController GetController(Player player)
        {
            if (player == null)
                return null;

            OrcFuryController controller = player.GetComponent<OrcFuryController>();
            if (controller == null)
                controller = player.gameObject.AddComponent<OrcFuryController>();
            return controller;
        }

        private static float GetMaximumFury()
        {
            // A missing config entry falls back to 100, and any value below 1 is raised to 1,
            // which keeps the HUD ratio and clamping well defined.
            return Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryMaximum?.Value ?? DefaultMaximum);
        }

        /// <summary>
        /// Custom data is checked before the ZDO. The parsed value is clamped to 0..maximum, so a
        /// stored "250" with a maximum of 100 reads as 100. Unparseable text falls through to the
        /// ZDO, and 0 is returned when neither is readable.
        /// </summary>
        private static float ReadFury(Player player)
        {
            if (player?.m_customData != null
                && player.m_customData.TryGetValue(FuryKey, out string stored)
                && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                return Mathf.Clamp(parsed, 0f, GetMaximumFury());

            try
            {
                if (player?.m_nview != null && player.m_nview.IsValid())
                {
                    float zdo = player.m_nview.GetZDO()?.GetFloat(FuryZdoKey, 0f) ?? 0f;
                    return Mathf.Clamp(zdo, 0f, GetMaximumFury());
                }
            }
            catch { }

            return 0f;
        }

        // ---- Boss progression feed --------------------------------
        // The race's own progress key is read first, then the shared
        // private key list. The Deep North boss uses its private credit.

        private static bool HasProgress(Player player, string lneKey, string ventureKey)
        {
            if (player?.m_customData == null)
                return false;

            // The race's own key counts unless it is blank, "0" or "false" (in any case), so any
            // other stored text means the boss is done.
            if (player.m_customData.TryGetValue(lneKey, out string dedicated)
                && !string.IsNullOrWhiteSpace(dedicated)
                && !dedicated.Equals("0", StringComparison.OrdinalIgnoreCase)
                && !dedicated.Equals("false", StringComparison.OrdinalIgnoreCase))
                return true;

            // This boss skips the comma list and is answered only by the Deep North credit check.
            if (ventureKey == "defeated_frozenking_p3")
                return LNE_DeepNorthProgress.HasPrivateCredit(player);

            // The fallback is a comma-separated key list; entries are trimmed and compared
            // case-insensitively with the given key.
            if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string keys)
                || string.IsNullOrWhiteSpace(keys))
                return false;
            foreach (string key in keys.Split(','))
                if (string.Equals(key.Trim(), ventureKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Order: Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen, Fader,
        // Deep North.
        private static readonly string[] BossTokens =
        {
            "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth",
            "Queen", "Fader", "DeepNorth"
        };

        /// <summary>
        /// Index-aligned with BossTokens: entry i is the shared key for the same boss, so both
        /// arrays must keep the same order and length.
        /// </summary>
        private static readonly string[] VentureBossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader", "defeated_frozenking_p3"
        };

        /// <summary>
        /// Builds a bitmask with bit MaskBit(i + 1) for each defeated boss i and converts it with
        /// TierFromMask. Non-orcs always get tier 0. Many thresholds below compare this tier with
        /// fixed numbers, so reordering the boss arrays changes which perks unlock.
        /// </summary>
        private static int GetBossTier(Player player)
        {
            string prefab = GetCurrentRacePrefab(player);
            if (!IsSupportedOrcPrefab(prefab)) return 0;
            // Maps the prefab to the token used in the race's progress keys; the green orc is the
            // default branch.
            string prefix = string.Equals(prefab, UrukHaiPrefab, StringComparison.OrdinalIgnoreCase)
                ? "OrcoUrukai"
                : string.Equals(prefab, TraditionalOrcPrefab, StringComparison.OrdinalIgnoreCase)
                    ? "Orctraditional"
                    : "Orcoverde";
            int mask = 0;
            for (int i = 0; i < BossTokens.Length; i++)
            {
                // The traditional orc also accepts the green orc's progress keys, so credit earned
                // under either key prefix unlocks the same bit.
                if (HasProgress(player, "LNE_" + prefix + "_" + BossTokens[i], VentureBossKeys[i])
                    || (prefix == "Orctraditional"
                        && HasProgress(player, "LNE_Orcoverde_" + BossTokens[i], VentureBossKeys[i])))
                    mask |= LNE_RaceProgression.MaskBit(i + 1);
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// Pickaxes and Unarmed count as melee here, so mining hits and fist hits also build Fury
        /// and can trigger the Demolisher.
        /// </summary>
        private static bool IsMeleeSkill(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Swords
                || skill == Skills.SkillType.Knives
                || skill == Skills.SkillType.Axes
                || skill == Skills.SkillType.Clubs
                || skill == Skills.SkillType.Polearms
                || skill == Skills.SkillType.Spears
                || skill == Skills.SkillType.Unarmed
                || skill == Skills.SkillType.Pickaxes;
        }

        /// <summary>
        /// A hit counts only if it does damage. Known ranged and magic skills are rejected first,
        /// and known melee skills accepted next. For any other skill the attacker's current weapon
        /// decides, a missing weapon counts as melee, and an exception counts as not melee.
        /// </summary>
        private static bool IsMeleeHit(Player attacker, HitData hit)
        {
            if (attacker == null || hit == null || hit.GetTotalDamage() <= 0f)
                return false;
            if (hit.m_skill == Skills.SkillType.Bows
                || hit.m_skill == Skills.SkillType.ElementalMagic
                || hit.m_skill == Skills.SkillType.BloodMagic
                || hit.m_skill == Skills.SkillType.Crossbows)
                return false;
            if (IsMeleeSkill(hit.m_skill))
                return true;

            try
            {
                ItemDrop.ItemData weapon = attacker.m_currentAttack?.m_weapon;
                return weapon == null || IsMeleeSkill(weapon.m_shared.m_skillType);
            }
            catch
            {
                return false;
            }
        }

        private static float GetPhysicalDamage(HitData hit)
        {
            if (hit == null) return 0f;
            // Sums only the six physical channels; elemental damage never adds Fury. A negative
            // total is raised to 0.
            return Mathf.Max(0f, hit.m_damage.m_damage + hit.m_damage.m_blunt + hit.m_damage.m_slash
                + hit.m_damage.m_pierce + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
        }

        /// <summary>
        /// Takes the struct by ref so the scaling is written into the HitData's own damage field.
        /// </summary>
        private static void MultiplyPhysical(ref HitData.DamageTypes damage, float multiplier)
        {
            damage.m_damage *= multiplier;
            damage.m_blunt *= multiplier;
            damage.m_slash *= multiplier;
            damage.m_pierce *= multiplier;
            damage.m_chop *= multiplier;
            damage.m_pickaxe *= multiplier;
        }

        /// <summary>
        /// Used by Ferocity, which has to shrink every damage channel and not only the physical
        /// ones, or elemental damage could still kill.
        /// </summary>
        private static void MultiplyAllDamage(ref HitData.DamageTypes damage, float multiplier)
        {
            MultiplyPhysical(ref damage, multiplier);
            damage.m_fire *= multiplier;
            damage.m_frost *= multiplier;
            damage.m_lightning *= multiplier;
            damage.m_poison *= multiplier;
            damage.m_spirit *= multiplier;
        }

        /// <summary>
        /// Matches on the name of the hit type enum value: any name containing one of these words,
        /// in any case, is excluded from incoming Fury and Ferocity. A null hit counts as excluded.
        /// </summary>
        private static bool IsExcludedDamage(HitData hit)
        {
            if (hit == null)
                return true;

            string hitType = hit.m_hitType.ToString();
            return hitType.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0
                || hitType.IndexOf("forced", StringComparison.OrdinalIgnoreCase) >= 0
                || hitType.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0
                || hitType.IndexOf("drown", StringComparison.OrdinalIgnoreCase) >= 0
                || hitType.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Drops non-positive amounts and non-orcs before touching the controller; throttling and
        /// multipliers happen in the controller's AddFury.
        /// </summary>
        private static void AddFury(Player player, float amount, bool combatEvent, bool force = false)
        {
            if (player == null || amount <= 0f || !IsSupportedOrc(player))
                return;

            OrcFuryController controller = GetController(player);
            if (controller == null)
                return;

            controller.AddFury(amount, combatEvent, force);
        }

        /// <summary>Wave reach grows with the tier: 2 m for Bonemass up to
        /// 3.5 m at Fader level.</summary>
        internal static float GetDemolisherWaveRadius(int tier)
        {
            // Both ends come from server config with the 2 m and 3.5 m fallbacks; Mathf.Lerp
            // clamps its weight to 0..1, so the result always stays between the two ends.
            float bonemass = LNE_RaceServerConfig.OrcFuryBonemassWaveRadius?.Value ?? 2f;
            float fader = LNE_RaceServerConfig.OrcFuryFaderWaveRadius?.Value ?? 3.5f;
            return Mathf.Lerp(bonemass, fader, LNE_DeepNorthProgress.Between(tier, 3, 8));
        }

        /// <summary>Wave damage grows the same way: 40% of the hit at
        /// Bonemass up to 50% at Fader level.</summary>
        internal static float GetDemolisherWaveRatio(int tier)
        {
            float bonemass = LNE_RaceServerConfig.OrcFuryBonemassWaveBonusRatio?.Value ?? 0.4f;
            float fader = LNE_RaceServerConfig.OrcFuryFaderWaveBonusRatio?.Value ?? 0.5f;
            // For example, with the fallback ends and a weight of 0.5, the ratio is 0.4 + 0.1 *
            // 0.5 = 0.45.
            return Mathf.Lerp(bonemass, fader, LNE_DeepNorthProgress.Between(tier, 3, 8));
        }

        /// <summary>Ferocity cooldown by tier, shorter per defeated boss down
        /// to the server's minimum (orc_fury_ferocity_*).</summary>
        internal static float GetFerocityCooldownForTier(int tier)
        {
            float baseCooldown = Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryFerocityCooldown?.Value ?? 600f);
            float perBoss = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFerocityCooldownPerBoss?.Value ?? DefaultDemolisherCost);
            float floor = Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryFerocityMinimumCooldown?.Value ?? 420f);
            // The span is the most the cooldown can shrink, capped by the gap down to the floor.
            // With the fallbacks, span = min(600 - 420, 30 * 8) = 180, so a weight of 0.5 gives
            // 600 - 90 = 510 s. A weight of 1 reaches the 420 s floor.
            float span = Mathf.Max(0f, Mathf.Min(baseCooldown - floor, perBoss * 8f));
            return Mathf.Max(floor, baseCooldown - span * LNE_DeepNorthProgress.Between(tier, 0, 8));
        }

        /// <summary>The Demolisher's secondary wave: an area blunt hit
        /// around the struck target.</summary>
        private static void ApplyDemolisherWave(Player attacker, Character primary,
            CharacterDamagePatch.DamageState state)
        {
            // Bails out while a wave is already running, so the area hits cannot chain into more
            // waves.
            if (attacker == null || primary == null || state == null || _applyingWave) return;
            OrcFuryController controller = GetController(attacker);
            int tier = Mathf.Clamp(state.Tier, 0, 8);
            float radius = GetDemolisherWaveRadius(tier);
            float ratio = GetDemolisherWaveRatio(tier);
            // WaveDamage arrives already scaled by the Demolisher bonus and is scaled again here
            // by the tier ratio. For example, a 50-damage weapon gives 50 * 0.3 = 15, and 15 *
            // 0.45 = 6.75 blunt. Waves of 0.01 or less are skipped.
            float waveDamage = Mathf.Max(0f, state.WaveDamage) * Mathf.Max(0f, ratio);
            if (waveDamage <= 0.01f) return;

            // The impact bursts where the ground was struck.
            LNE_GlyphVfx.WarSlam(primary.transform.position, Mathf.Max(1f, radius));
            LNE_RaceVfxKit.DustRing(LNE_RaceVfxKit.GroundPoint(primary.transform.position),
                Mathf.Max(1f, radius), new Color(0.42f, 0.34f, 0.26f, 0.6f), 16);

            // The visual radius is at least 1 m and the physics radius at least 0.5 m, so a
            // configured radius of 0 still hits something nearby.
            Collider[] hits = Physics.OverlapSphere(primary.transform.position, Mathf.Max(0.5f, radius));
            var seen = new HashSet<Character>();
            try
            {
                foreach (Collider col in hits)
                {
                    Character ch = col != null ? col.GetComponentInParent<Character>() : null;
                    // One character can own several colliders; the set makes sure each one is hit
                    // once. The struck target, the attacker and the dead are skipped.
                    if (ch == null || ch == primary || ch == attacker || !seen.Add(ch) || ch.IsDead())
                        continue;

                    Vector3 direction = ch.transform.position - primary.transform.position;
                    HitData waveHit = new HitData
                    {
                        m_point = ch.transform.position,
                        m_dir = direction.sqrMagnitude > 0.001f ? direction.normalized : attacker.transform.forward,
                        m_pushForce = 5f,
                        m_staggerMultiplier = 1f,
                        m_skill = Skills.SkillType.Clubs,
                        m_skillLevel = attacker.GetSkillLevel(Skills.SkillType.Clubs)
                    };
                    waveHit.m_damage.m_blunt = waveDamage;
                    // Makes the attacker the source of the wave hit.
                    waveHit.SetAttacker(attacker);

                    // The flag is raised around each single Damage call so the Damage patch's
                    // Prefix returns an empty state for wave hits. The catch clears it again if a
                    // Damage call throws, which also ends the loop for the remaining victims.
                    _applyingWave = true;
                    ch.Damage(waveHit);
                    _applyingWave = false;
                }
            }
            catch { _applyingWave = false; }
        }

        /// <summary>
        /// Returns the first method with the given name that returns float and takes no parameters,
        /// at any visibility, static or instance. Reflection failures return null.
        /// </summary>
        private static MethodBase FindFloatMethodQuiet(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
                return null;

            try
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == name && method.ReturnType == typeof(float) && method.GetParameters().Length == 0)
                        return method;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Falls back when the entry is missing or reading it throws, so an unloaded config keeps
        /// the feature at its default.
        /// </summary>
        private static bool ConfigBool(ConfigEntry<bool> value, bool fallback)
        {
            try
            {
                return value == null ? fallback : value.Value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// ZDO keys for the replicated visual state, hashed once; PublishFuryVisuals writes them
        /// and remote clients read them in UpdateFuryVisuals.
        /// </summary>
        private static readonly int WarTierZdoHash = "LNE_OrcWarVisualTier".GetStableHashCode();
        private static readonly int DemolisherZdoHash = "LNE_OrcDemolisherVisual".GetStableHashCode();
        private static readonly int FatigueZdoHash = "LNE_OrcFatigueVisual".GetStableHashCode();

        // ---------------------------------------------------- Patches

        /// <summary>Attaches the Fury controller to every player.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Awake and OnSpawned both create the controller if it is missing; GetController never
            /// adds a second one.
            /// </summary>
            private static void Postfix(Player __instance) { GetController(__instance); }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnPatch
        {
            private static void Postfix(Player __instance) { GetController(__instance); }
        }

        // ---------------------------------------------------- Kill credit

        private static readonly Dictionary<int, float> RecentKillCredits =
            new Dictionary<int, float>();

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterDeathPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                // Kill credit is granted from Character.Damage below.
            }
        }

        /// <summary>Fury from melee hits and kills, the Demolisher's
        /// damage, stagger and knockback bonus, and the war damage bonus.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamagePatch
        {
            /// <summary>
            /// Runs before the engine applies the hit. It records the attacker and the target's
            /// health for the Postfix, grants melee Fury, spends an armed Demolisher and applies
            /// the war bonus to the hit's damage. Anything but an orc player hitting another
            /// character returns an empty state, which also stops the Postfix.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit, out DamageState __state)
            {
                __state = new DamageState();
                if (__instance == null || hit == null || _applyingWave)
                    return;

                Player attacker = null;
                try { attacker = hit.GetAttacker() as Player; }
                catch { }
                if (attacker == null || attacker == __instance || !IsSupportedOrc(attacker))
                    return;

                __state.Attacker = attacker;
                try { __state.TargetHealthBefore = __instance.GetHealth(); }
                catch { }
                __state.Melee = IsMeleeHit(attacker, hit);
                OrcFuryController controller = GetController(attacker);
                // This Fury is added before the Demolisher check, so the hit's own gain can cover
                // the cost. For example, at 28 Fury a hit worth 4 brings it to 32, which is enough
                // for a 30 cost, unless the 0.3 s throttle blocks the gain.
                if (__state.Melee)
                    AddFury(attacker, LNE_RaceServerConfig.OrcFuryPerMeleeHit?.Value ?? 4f, true);

                if (__state.Melee && controller.TryConsumeDemolisher(out int consumedTier, out float waveDamage))
                {
                    float bonus = LNE_RaceServerConfig.OrcFuryDemolisherDamageBonus?.Value ?? 0.3f;
                    // With the 0.3 fallback, physical damage is multiplied by 1.3; negative
                    // bonuses are raised to 0.
                    MultiplyPhysical(ref hit.m_damage, 1f + Mathf.Max(0f, bonus));
                    float staggerBonus = LNE_RaceServerConfig.OrcFuryDemolisherStaggerBonus?.Value ?? 0.5f;
                    float knockbackBonus = LNE_RaceServerConfig.OrcFuryDemolisherKnockbackBonus?.Value ?? 0.35f;
                    // From boss tier 2 the Elder values act as a floor, so the larger of the base
                    // and Elder bonuses wins: with the fallbacks, stagger becomes x1.7 and push
                    // x1.45.
                    if (GetBossTier(attacker) >= 2)
                    {
                        staggerBonus = Mathf.Max(staggerBonus,
                            LNE_RaceServerConfig.OrcFuryElderDemolisherStaggerBonus?.Value ?? 0.7f);
                        knockbackBonus = Mathf.Max(knockbackBonus,
                            LNE_RaceServerConfig.OrcFuryElderDemolisherKnockbackBonus?.Value ?? 0.45f);
                    }
                    hit.m_staggerMultiplier *= 1f + Mathf.Max(0f, staggerBonus);
                    hit.m_pushForce *= 1f + Mathf.Max(0f, knockbackBonus);
                    __state.Demolisher = true;
                    __state.Tier = consumedTier;
                    __state.WaveDamage = waveDamage;
                }

                // The war bonus stacks multiplicatively on the Demolisher bonus: with the
                // fallbacks at war tier 1, physical damage is x1.3 x 1.08 = x1.404.
                if (controller.IsWarActive)
                {
                    float bonus = controller.GetWarDamageBonus();
                    MultiplyPhysical(ref hit.m_damage, 1f + bonus);
                }
            }

            /// <summary>
            /// Runs after the engine applied the hit. It grants kill Fury once per victim and fires
            /// the Demolisher wave from tier 3 up.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit, DamageState __state)
            {
                if (__state == null || __state.Attacker == null || hit == null)
                    return;

                Player attacker = __state.Attacker;
                bool realKill = false;
                // A kill counts only if the target had health before this hit and is now dead or
                // at 0, so hits on corpses never earn credit.
                try { realKill = __state.TargetHealthBefore > 0f && (__instance.IsDead() || __instance.GetHealth() <= 0f); }
                catch { }

                if (realKill && IsSupportedOrc(attacker) && __instance != attacker)
                {
                    int targetId = __instance.GetInstanceID();
                    float now = Time.time;
                    // A second kill report for the same instance within 2 s is ignored. force =
                    // true skips the controller's gain throttle so a kill is never lost to a melee
                    // hit just before it.
                    if (!RecentKillCredits.TryGetValue(targetId, out float lastCredit) || now - lastCredit > 2f)
                    {
                        RecentKillCredits[targetId] = now;
                        AddFury(attacker, LNE_RaceServerConfig.OrcFuryPerKill?.Value ?? 8f, true, true);
                    }
                }

                // Tiers 0 to 2 get the damage, stagger and push bonus but no area wave.
                if (__state.Demolisher && __state.Tier >= 3)
                    ApplyDemolisherWave(attacker, __instance, __state);
            }

            /// <summary>
            /// Carries data from Prefix to Postfix through Harmony's __state; a fresh instance is
            /// created for every Damage call.
            /// </summary>
            internal sealed class DamageState
            {
                internal Player Attacker;
                internal bool Melee;
                internal bool Demolisher;
                internal float WaveDamage;
                internal int Tier;
                internal float TargetHealthBefore;
            }
        }

        /// <summary>
        /// Grants Fury to an orc when it takes damage, and applies the fatigue weakness. It acts
        /// only on the client that owns the orc.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class OwnerDamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player target = __instance as Player;
                if (target == null || hit == null)
                    return;

                try
                {
                    // Skipped when the orc is not owned here, already down, teleporting, in a
                    // cutscene, dodging a dodgeable hit, not an orc, or the hit type is excluded.
                    if (target.m_nview == null || !target.m_nview.IsValid() || !target.m_nview.IsOwner()
                        || target.GetHealth() <= 0f || target.IsDead() || target.IsTeleporting() || target.InCutscene()
                        || hit.m_dodgeable && target.IsDodgeInvincible() || !IsSupportedOrc(target) || IsExcludedDamage(hit))
                        return;

                    Character attacker = hit.GetAttacker();
                    // A hit that names an attacker who can no longer be found is skipped.
                    if (hit.HaveAttacker() && attacker == null)
                        return;
                    // Player hits on an orc with PvP off give no Fury, unless the hit ignores PvP;
                    // the orc's own hits on itself still count.
                    if (attacker != null && attacker != target
                        && attacker.IsPlayer() && !target.IsPVPEnabled() && !hit.m_ignorePVP)
                        return;
                    OrcFuryController controller = GetController(target);
                    if (controller == null) return;
                    // Fatigue: the orc takes more damage for the whole
                    // exhaustion window.
                    if (controller.InFatigue)
                    {
                        float weakness = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFatigueDamageTaken?.Value ?? 0.1f);
                        // With the 0.1 fallback, all incoming damage is x1.1 while fatigued. This
                        // happens before the physical sum below, so the weakness also raises the
                        // Fury earned.
                        if (weakness > 0f)
                            hit.ApplyModifier(1f + weakness);
                    }
                    float physical = GetPhysicalDamage(hit);
                    if (physical <= 0f)
                        return;
                    float minimum = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryIncomingFuryMinimum?.Value ?? 2f);
                    float maximum = Mathf.Max(minimum, LNE_RaceServerConfig.OrcFuryIncomingFuryMaximum?.Value ?? 6f);
                    float perDamage = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryIncomingFuryPerDamage?.Value ?? 0.08f);
                    // Fury is a share of the physical damage, kept within the min and max. With
                    // the fallbacks: 50 physical gives 4, 10 gives 0.8 and is raised to 2, and 100
                    // gives 8 and is capped at 6.
                    AddFury(target, Mathf.Clamp(physical * perDamage, minimum, maximum), true);
                }
                catch { }
            }
        }

        /// <summary>Orc Ferocity: when a lethal hit lands on the owner's
        /// orc, the damage is scaled down so the orc survives, Fury is
        /// granted and the cooldown starts.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class FerocityPatch
        {
            /// <summary>
            /// Acts on the owning client before damage is subtracted. It is blocked by god mode,
            /// fatigue, a running cooldown, a disabled config flag or an excluded hit type.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                Player orc = __instance as Player;
                if (orc == null || hit == null)
                    return;

                try
                {
                    if (!ConfigBool(LNE_RaceServerConfig.OrcFuryFerocityEnabled, true))
                        return;

                    if (orc.m_nview == null || !orc.m_nview.IsValid() || !orc.m_nview.IsOwner()
                        || orc.IsDead() || orc.InGodMode() || !IsSupportedOrc(orc) || IsExcludedDamage(hit))
                        return;
                    OrcFuryController controller = GetController(orc);
                    if (controller == null || controller.InFatigue || controller.GetFerocityCooldownRemaining() > 0f)
                        return;

                    float health = orc.GetHealth();
                    float damage = hit.GetTotalDamage();
                    // Only a hit that would take the orc from above 1 health to 0 or below
                    // triggers it.
                    if (health <= 1f || damage < health)
                        return;

                    // Scales every channel so the total ends 1.5 below the current health. For
                    // example, 40 health and a 100-damage hit give a factor of (40 - 1.5) / 100 =
                    // 0.385, so the total becomes 38.5. Health at or below 1.5 gives a factor of 0
                    // and the hit does nothing.
                    MultiplyAllDamage(ref hit.m_damage, Mathf.Clamp01((health - 1.5f) / Mathf.Max(0.001f, damage)));
                    controller.ActivateFerocity();
                }
                catch { }
            }
        }

        /// <summary>Blocks and parries feed Fury.</summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockAttackPatch
        {
            /// <summary>
            /// Reads the private block timer before BlockAttack runs, so the Postfix can tell a
            /// parry (timer at or below 0.25 s) from a plain block.
            /// </summary>
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                __state = false;
                Player orc = __instance as Player;
                if (orc == null || !IsSupportedOrc(orc)) return;
                try
                {
                    FieldInfo field = typeof(Humanoid).GetField("m_blockTimer",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    __state = field != null && (float)field.GetValue(__instance) <= 0.25f;
                }
                catch { }
            }

            private static void Postfix(Humanoid __instance, bool __result, bool __state)
            {
                Player orc;
                // Only successful blocks give Fury.
                if (!__result || !((orc = __instance as Player) != null) || !IsSupportedOrc(orc))
                    return;
                // With the fallbacks a parry gives 7 and a plain block 3, both through the normal
                // gain throttle.
                AddFury(orc, !__state ? LNE_RaceServerConfig.OrcFuryPerBlock?.Value ?? 3f
                    : (LNE_RaceServerConfig.OrcFuryPerParry?.Value ?? 7f), true);
            }
        }

        // ------------------------------- War: roar clips + stamina cost

        /// <summary>Roar clips per war tier, each with fallbacks.</summary>
        private static readonly string[][] RoarClipNames =
        {
            // War Fury (Roar1)
            new[] { "LNE_Orc_Roar1", "Roar1Creature" },
            // Frenzy (Roar2), Roar1 is the fallback.
            new[] { "LNE_Orc_Roar2", "Roar2Creature", "LNE_Orc_Roar1", "Roar1Creature" },
            // Greater Frenzy (Roar3)
            new[] { "LNE_Orc_Roar3", "Roar3Creature" },
            new[] { "LNE_Orc_Roar4", "Roar4Creature" }
        };

        /// <summary>
        /// Only melee attacks during war change cost. The modifier is negative, so with the
        /// fallbacks tier 1 multiplies stamina use by 0.9 and tier 4 by 0.75. The clamp keeps the
        /// multiplier within 0.05..2.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
        private static class WarAttackStaminaPatch
        {
            private static void Postfix(Character ___m_character, ref float staminaUse)
            {
                Player orc = ___m_character as Player;
                if (orc == null || staminaUse <= 0f || !IsSupportedOrc(orc))
                    return;
                OrcFuryController controller = GetController(orc);
                if (controller == null || !controller.IsWarActive)
                    return;
                ItemDrop.ItemData weapon = null; try { weapon = orc.GetCurrentWeapon(); } catch { }
                if (weapon?.m_shared == null || !IsMeleeSkill(weapon.m_shared.m_skillType))
                    return;
                staminaUse = staminaUse * Mathf.Clamp(1f + controller.GetWarStaminaModifier(), 0.05f, 2f);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static class FatigueStaminaRegenPatch
        {
            /// <summary>
            /// Fatigue cuts stamina regeneration; with the 0.2 fallback the multiplier becomes
            /// x0.8, and a severity of 1 stops regeneration.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float staminaMultiplier)
            {
                Player orc = ___m_character as Player;
                if (orc == null || !IsSupportedOrc(orc)) return;
                OrcFuryController controller = GetController(orc);
                if (controller == null || !controller.InFatigue) return;
                float severity = Mathf.Clamp01(LNE_RaceServerConfig.OrcFuryFatigueStaminaRegenPenalty?.Value ?? 0.2f);
                staminaMultiplier = staminaMultiplier * (1f - severity);
            }
        }

        /// <summary>Applies the war/fatigue movement modifier to the
        /// player's run and jog speed.</summary>
        [HarmonyPatch]
        private static class GetSpeedFactorPatch
        {
            /// <summary>
            /// Looks up each name on Player first, then on Character. The set drops duplicates when
            /// two names resolve to the same method.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var seen = new HashSet<MethodBase>();
                foreach (string name in new[] { "GetRunSpeedFactor", "GetJogSpeedFactor", "GetRunSpeed" })
                {
                    MethodBase method = (FindFloatMethodQuiet(typeof(Player), name)
                        ?? FindFloatMethodQuiet(typeof(Character), name));
                    if (method != null && seen.Add(method))
                        yield return method;
                }
            }

            /// <summary>
            /// Harmony skips this patch when no target method exists, so a missing name does not
            /// make patching fail.
            /// </summary>
            private static bool Prepare()
            {
                foreach (MethodBase _ in TargetMethods())
                    return true;
                return false;
            }

            private static void Postfix(Character __instance, ref float __result)
            {
                Player orc = __instance as Player;
                if (orc == null || !IsSupportedOrc(orc))
                    return;
                OrcFuryController controller = GetController(orc);
                if (controller != null)
                {
                    // War speeds the orc up and fatigue slows it: with the fallbacks, war tier 4
                    // gives x1.10 and fatigue after tier 4 gives x0.85.
                    __result *= 1f + controller.GetMovementModifier();
                }
            }
        }

        /// <summary>
        /// Holds one player's Fury, war and fatigue timers, the armed Demolisher and the HUD.
        /// Update advances the timers and reads input, LateUpdate syncs the visuals, and the static
        /// patches call in through the internal methods. All timers are absolute Time.time values,
        /// and 0 means "not running".
        /// </summary>
        private sealed class OrcFuryController : MonoBehaviour
        {
            private Player _player;
            private string _lastRace;
            private float _fury;
            /// <summary>
            /// Next Time.time at which an unforced gain may land; each unforced gain pushes it
            /// forward by the throttle.
            /// </summary>
            private float _nextFuryGainAt;
            private float _warEndsAt;
            private float _fatigueEndsAt;
            private float _demolisherExpiresAt;
            private float _ferocityReadyAt;
            /// <summary>
            /// The tier chosen at the last war cry; it still sets the fatigue length and penalties
            /// after the war has ended.
            /// </summary>
            private int _warTier;
            private GameObject _hudRoot;
            private RectTransform _fillRect;
            private Image _fillImage;
            private bool _fillUsesArt;
            private Text _furyText;
            private Text _titleText;
            private Text _warText;
            private Text _demolisherText;
            private Image _warIcon;
            private Image _demolisherIcon;
            private float _nextHudRefresh;
            private float _pulseUntil;
            private float _createdAt;
            private LNE_GlyphAura _rageAura;       // war aura ring
            private GameObject _demolisherGlow;    // charged-fist glyph
            private int _shownWarTier;
            private GameObject _exhaust;
            /// <summary>
            /// Starts far in the past so Fury can begin decaying as soon as the decay delay allows.
            /// </summary>
            private float _lastCombatAt = -999f;
            /// <summary>
            /// Start at -1 so the owner's first publish always writes all three ZDO values.
            /// </summary>
            private int _publishedWarTier = -1;
            private int _publishedDemolisher = -1;
            private int _publishedFatigue = -1;
            /// <summary>
            /// One white sprite shared by every controller's HUD and created on first use.
            /// </summary>
            private static Sprite _hudSolidSprite;

            internal bool IsOrc { get; private set; }
            internal float Fury => _fury;
            /// <summary>
            /// Both flags require the orc race, so a non-orc never reports war or fatigue even when
            /// old timers remain.
            /// </summary>
            internal bool IsWarActive => IsOrc && Time.time < _warEndsAt;
            internal bool InFatigue => IsOrc && Time.time < _fatigueEndsAt;

            private void Awake()
            {
                _player = GetComponent<Player>();
                // Loads the stored Fury right away so an existing orc keeps its value across
                // spawns.
                _fury = ReadFury(_player);
                _createdAt = Time.time;
            }

            private void Update()
            {
                if (_player == null)
                    return;

                // The race is checked every frame. Leaving the orc race clears every timer and
                // empties Fury; switching into it from a non-orc race reloads the stored value.
                string prefab = GetCurrentRacePrefab(_player);
                bool wasOrc = IsOrc;
                IsOrc = IsSupportedOrcPrefab(prefab);

                if (!string.Equals(prefab, _lastRace, StringComparison.OrdinalIgnoreCase))
                {
                    _lastRace = prefab;
                    if (!IsOrc) ResetCombatState(true);
                    else if (!wasOrc) _fury = ReadFury(_player);
                }

                if (!IsOrc || _player.IsDead()
                    || !ConfigBool(LNE_RaceServerConfig.OrcFuryEnabled, true))
                {
                    HideHud();
                    return;
                }

                // Clients that do not own this player take Fury from the ZDO, keeping their copy
                // within 0..maximum.
                if (_player != Player.m_localPlayer)
                {
                    try
                    {
                        if (_player.m_nview != null && _player.m_nview.IsValid() && !_player.m_nview.IsOwner())
                            _fury = Mathf.Clamp(_player.m_nview.GetZDO()?.GetFloat(FuryZdoKey, _fury) ?? _fury, 0f, GetMaximumFury());
                    }
                    catch { }
                }

                bool ownerClient = _player == Player.m_localPlayer;
                try { ownerClient |= _player.m_nview != null && _player.m_nview.IsValid() && _player.m_nview.IsOwner(); }
                catch { }

                // Only the owner decays Fury, and only outside war and fatigue after the decay
                // delay since the last gain. With the fallbacks that is 5 per second starting 8 s
                // after combat.
                if (ownerClient && !IsWarActive && !InFatigue && Time.time - _lastCombatAt >= GetDecayDelay())
                {
                    float decay = GetDecayRate() * Time.deltaTime;
                    if (decay > 0f)
                        SetFury(_fury - decay, false);
                }

                if (_player == Player.m_localPlayer)
                {
                    if (ConfigBool(LNE_RaceServerConfig.OrcFuryHudEnabled, true))
                    {
                        EnsureHud();
                        // The HUD text and fill refresh every 0.1 s of unscaled time, but the
                        // pulse scale updates every frame.
                        if (Time.unscaledTime >= _nextHudRefresh)
                        {
                            _nextHudRefresh = Time.unscaledTime + 0.1f;
                            UpdateHud();
                        }
                        UpdateHudPulse();
                    }
                    else
                        HideHud();

                    // Keys are read only while no menu, chat, map, console or inventory is open
                    // and the player is alive.
                    if (GameplayInputAllowed())
                    {
                        KeyboardShortcut warKey = LNE_RaceServerConfig.OrcFuryWarKey?.Value ?? new KeyboardShortcut(KeyCode.V);
                        KeyboardShortcut demolisherKey = LNE_RaceServerConfig.OrcFuryDemolisherKey?.Value ?? new KeyboardShortcut(KeyCode.H);
                        if (warKey.IsDown())
                            TryWarcry();
                        if (demolisherKey.IsDown())
                            TryPrepareDemolisher();
                    }
                }

                // An armed Demolisher that no hit used simply expires; its Fury was never spent.
                if (_demolisherExpiresAt > 0f && Time.time >= _demolisherExpiresAt)
                    _demolisherExpiresAt = 0f;

                // The end of war starts fatigue at once, sized by the tier that was used, and
                // pulses the HUD briefly.
                if (_warEndsAt > 0f && Time.time >= _warEndsAt)
                {
                    _warEndsAt = 0f;
                    _fatigueEndsAt = Time.time + GetFatigueDuration(_warTier);
                    _pulseUntil = Time.unscaledTime + 0.25f;
                }
            }

            private void OnDestroy()
            {
                DestroyHud();
                ClearFuryVisuals();
            }

            private void LateUpdate()
            {
                UpdateFuryVisuals();
            }

            // Everyone nearby sees which orc is raging: the war aura whose
            // level follows the war tier, the charged fist and the
            // exhaustion, replicated through the orc's ZDO.
            private void UpdateFuryVisuals()
            {
                int tier = 0;
                bool demolisher = false, fatigue = false;
                if (_player != null && IsOrc && !_player.IsDead())
                {
                    if (_player == Player.m_localPlayer)
                    {
                        // A running war shows at least tier 1 and at most 4; no war shows 0.
                        tier = IsWarActive ? Mathf.Clamp(_warTier, 1, 4) : 0;
                        demolisher = _demolisherExpiresAt > Time.time && !InFatigue;
                        fatigue = InFatigue;
                        PublishFuryVisuals(tier, demolisher, fatigue);
                    }
                    else
                    {
                        // Every nearby client replicates from the Orc's ZDO,
                        // so other players see the war, not only the owner.
                        try
                        {
                            ZDO zdo = _player.m_nview != null && _player.m_nview.IsValid()
                                ? _player.m_nview.GetZDO() : null;
                            if (zdo != null)
                            {
                                tier = Mathf.Clamp(zdo.GetInt(WarTierZdoHash, 0), 0, 4);
                                demolisher = zdo.GetBool(DemolisherZdoHash, false);
                                fatigue = zdo.GetBool(FatigueZdoHash, false);
                            }
                        }
                        catch { }
                    }
                }

                if (tier != _shownWarTier)
                {
                    if (tier > 0)
                    {
                        Color glyphHot = tier >= 4 ? LNE_GlyphVfx.WarGold : LNE_GlyphVfx.WarEmber;
                        // A fresh activation (not just level) erupts from the ground.
                        if (_shownWarTier == 0 && Time.time - _createdAt > 1f)
                        {
                            LNE_GlyphVfx.WarBurst(_player.transform.position, tier);
                            PlayWarcry(tier, glyphHot);
                        }
                        else if (_shownWarTier > 0 && tier > _shownWarTier)
                            LNE_GlyphVfx.WarSurge(_player.transform.position, tier);
                        if (_rageAura == null)
                            _rageAura = LNE_GlyphVfx.WarAura(_player.transform);
                        _rageAura.SetLevel(tier);
                    }
                    else
                    {
                        // Ending war fades the aura over 0.5 s.
                        if (_rageAura != null) _rageAura.End(0.5f);
                        _rageAura = null;
                    }
                    _shownWarTier = tier;
                }

                // The right fist crowned with a smashing marker while a
                // Demolisher blow waits.
                if (demolisher && _demolisherGlow == null)
                {
                    // The fist marker needs the right-hand bone from VisEquipment; without it no
                    // marker is made, and creation is tried again next frame.
                    Transform fist = _player != null
                        ? _player.GetComponent<VisEquipment>()?.m_rightHand : null;
                    if (fist != null) _demolisherGlow = LNE_GlyphVfx.WarFist(fist);
                }
                else if (!demolisher && _demolisherGlow != null)
                {
                    LNE_GlyphVfx.SoftRelease(_demolisherGlow, 0.7f);
                    _demolisherGlow = null;
                }

                if (fatigue && _exhaust == null && _player != null)
                    _exhaust = LNE_RaceVfxKit.Exhaust(_player.transform);
                else if (!fatigue && _exhaust != null)
                {
                    LNE_RaceVfxKit.Release(_exhaust, 1.5f);
                    _exhaust = null;
                }
            }

            /// <summary>Plays the roar clip and one wave per roar burst in it.</summary>
            private void PlayWarcry(int tier, Color hot)
            {
                AnimationClip roar = null;
                try
                {
                    // Picks the candidate list for the tier, clamped to 1..4, so tier 4 uses the
                    // last list.
                    roar = LNE_RaceOneShotAnimation.FindClip(RoarClipNames[Mathf.Clamp(tier, 1, 4) - 1]);
                    if (roar != null)
                        LNE_RaceOneShotAnimation.Play(_player, roar, true, 1f, 0.15f, 0.3f, true);
                }
                catch { }
                // One wave per roar burst in the clip, timed there; a clip
                // whose name is unknown still gets its one wave.
                float[] times = (roar != null) ? LNE_OrcFurySystem.RoarWaveTimes(roar) : new[] { 0.1f };
                StartCoroutine(RoarWaves(times, tier, hot));
            }

            /// <summary>
            /// Waits for each offset measured from the start, in order, and spawns a wave from the
            /// head bone or the root. It stops early when the player is gone, dead or no longer
            /// showing war.
            /// </summary>
            private IEnumerator RoarWaves(float[] times, int tier, Color hot)
            {
                float started = Time.time;
                foreach (float at in times)
                {
                    while (Time.time - started < at) yield return null;
                    if (_player == null || _player.IsDead() || _shownWarTier == 0)
                        yield break;
                    Transform head = LNE_RaceVfxKit.FindBone(_player.transform,
                        HumanBodyBones.Head, "Head");
                    LNE_RaceVfxKit.RoarWave(head != null ? head : _player.transform,
                        _player.transform.forward, hot, tier);
                }
            }

            /// <summary>Owner publishes rage state so everyone sees it.</summary>
            private void PublishFuryVisuals(int tier, bool demolisher, bool fatigue)
            {
                // Skips the ZDO write when nothing changed since the last publish, so the ZDO is
                // written only when the state actually changes.
                int d = demolisher ? 1 : 0, f = fatigue ? 1 : 0;
                if (tier == _publishedWarTier && d == _publishedDemolisher && f == _publishedFatigue)
                    return;
                try
                {
                    // Only the owner may write the ZDO; the published values are updated only
                    // after a write succeeds, so a failed write is retried next frame.
                    if (_player.m_nview == null || !_player.m_nview.IsValid() || !_player.m_nview.IsOwner())
                        return;
                    ZDO zdo = _player.m_nview.GetZDO();
                    zdo.Set(WarTierZdoHash, tier, false);
                    zdo.Set(DemolisherZdoHash, demolisher);
                    zdo.Set(FatigueZdoHash, fatigue);
                    _publishedWarTier = tier;
                    _publishedDemolisher = d;
                    _publishedFatigue = f;
                }
                catch { }
            }

            /// <summary>
            /// Destroys the effects at once rather than fading them, since the controller itself is
            /// going away.
            /// </summary>
            private void ClearFuryVisuals()
            {
                if (_rageAura != null)
                    Destroy(_rageAura.gameObject);
                _rageAura = null;
                if (_demolisherGlow != null)
                    Destroy(_demolisherGlow);
                _demolisherGlow = null;
                if (_exhaust != null)
                    Destroy(_exhaust);
                _exhaust = null;
                _shownWarTier = 0;
            }

            /// <summary>
            /// Unforced gains are throttled to one per throttle window (0.3 s fallback, never below
            /// 0.05 s), and throttled gains are dropped, not queued. The amount is multiplied by
            /// the health multiplier and, from boss tier 1, by the Eikthyr multiplier: for example,
            /// 4 x 1.4 x 1.2 = 6.72 at low health.
            /// </summary>
            internal void AddFury(float amount, bool combatEvent, bool force)
            {
                if (!IsOrc || amount <= 0f)
                    return;

                float now = Time.time;
                if (!force && now < _nextFuryGainAt)
                    return;

                if (!force)
                    _nextFuryGainAt = now + Mathf.Max(0.05f,
                        LNE_RaceServerConfig.OrcFuryGainThrottle?.Value ?? 0.3f);
                float lowGrowth = LowHealthGenerationMultiplier();
                if (GetBossTier(_player) >= 1)
                    lowGrowth *= Mathf.Max(0f,
                        LNE_RaceServerConfig.OrcFuryEikthyrGenerationMultiplier?.Value ?? 1.2f);
                // Any successful gain resets the decay delay.
                _lastCombatAt = now;
                SetFury(_fury + amount * lowGrowth, true);
            }

            /// <summary>
            /// Every write goes through here. The value is clamped to 0..maximum, stored in custom
            /// data with up to three decimals, and written to the ZDO when this client owns the
            /// player.
            /// </summary>
            internal void SetFury(float value, bool pulse)
            {
                _fury = Mathf.Clamp(value, 0f, GetMaximumFury());

                if (_player?.m_customData != null)
                    _player.m_customData[FuryKey] = _fury.ToString("0.###", CultureInfo.InvariantCulture);

                try
                {
                    if (_player?.m_nview != null && _player.m_nview.IsValid() && _player.m_nview.IsOwner())
                        _player.m_nview.GetZDO()?.Set(FuryZdoKey, _fury);
                }
                catch { }

                if (pulse)
                    _pulseUntil = Time.unscaledTime + 0.15f;
            }

            /// <summary>
            /// Chooses a multiplier by current health share. With the fallbacks, 30% health or less
            /// gives 1.4, 60% or less gives 1.2, and above that 1. No branch returns less than 1.
            /// </summary>
            internal float LowHealthGenerationMultiplier()
            {
                if (_player == null)
                    return 1f;
                // The maximum health is at least 1, so the ratio never divides by zero.
                float maximum = Mathf.Max(1f, _player.GetMaxHealth());
                float ratio = _player.GetHealth() / maximum;
                if (ratio <= Mathf.Clamp01(LNE_RaceServerConfig.OrcFuryLowHealthThreshold?.Value ?? 0.3f))
                    return Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryLowHealthMultiplier?.Value ?? 1.4f);
                if (ratio <= Mathf.Clamp01(LNE_RaceServerConfig.OrcFuryMidHealthThreshold?.Value ?? 0.6f))
                    return Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryMidHealthMultiplier?.Value ?? 1.2f);
                return Mathf.Max(1f, LNE_RaceServerConfig.OrcFuryHealthyMultiplier?.Value ?? 1f);
            }

            internal float GetFerocityCooldownRemaining()
            {
                return Mathf.Max(0f, _ferocityReadyAt - Time.time);
            }

            /// <summary>
            /// Starts the cooldown from the current boss tier, records its end in custom data,
            /// grants the configured Fury and shows the burst and a center message.
            /// </summary>
            internal void ActivateFerocity()
            {
                float timing = LNE_OrcFurySystem.GetFerocityCooldownForTier(
                    LNE_OrcFurySystem.GetBossTier(_player));
                _ferocityReadyAt = Time.time + timing;
                if (_player?.m_customData != null)
                    _player.m_customData[FerocityReadyKey] =
                        _ferocityReadyAt.ToString("0.###", CultureInfo.InvariantCulture);

                // Surviving the blow grants Fury.
                SetFury(_fury + (LNE_RaceServerConfig.OrcFuryFerocityFury?.Value ?? DefaultDemolisherCost), true);
                if (_player != null)
                    LNE_GlyphVfx.FerocityBurst(_player.transform);
                try
                {
                    _player.Message(MessageHud.MessageType.Center,
                        LNE_Localization.Select(
                            "Ferocidad Orca: ¡sobreviviste al golpe mortal!",
                            "Orc Ferocity: you survived the lethal hit!"),
                        0, null);
                }
                catch { }
            }

            /// <summary>
            /// Called from the Damage Prefix on a melee hit. It succeeds only while a Demolisher is
            /// armed, outside fatigue and with enough Fury. It then disarms, spends the cost and
            /// returns the wave damage. The tier is set even when it fails.
            /// </summary>
            internal bool TryConsumeDemolisher(out int tier, out float waveDamage)
            {
                tier = GetBossTier(_player);
                waveDamage = 0f;
                if (!IsOrc || _demolisherExpiresAt <= Time.time || InFatigue)
                    return false;

                // The Queen tier lowers the cost.
                float cost = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryDemolisherCost?.Value ?? DefaultDemolisherCost);
                // From boss tier 6 the cost drops by the Queen reduction: 30 x (1 - 0.2) = 24 with
                // the fallbacks.
                if (tier >= 6)
                    cost *= Mathf.Clamp01(1f - (LNE_RaceServerConfig.OrcFuryQueenCostReduction?.Value ?? 0.2f));
                // The 0.001 slack lets a Fury value a rounding error below the cost still pay.
                if (_fury + 0.001f < cost)
                    return false;

                _demolisherExpiresAt = 0f;
                SetFury(_fury - cost, true);

                // The wave scales with the weapon's base damage.
                float bonus = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryDemolisherDamageBonus?.Value ?? 0.30f);

                float total = 0f;
                Attack a = _player.m_currentAttack;
                if (a?.m_weapon?.m_shared != null)
                    total = a.m_weapon.m_shared.m_damages.GetTotalDamage();

                // Wave damage is the weapon's total base damage times the Demolisher bonus. With
                // no attack or a zero-damage weapon, 20 is used, giving 20 x 0.3 = 6 before the
                // tier ratio.
                waveDamage = total > 0f ? total : 20f;
                waveDamage = waveDamage * bonus;
                return true;
            }

            internal float GetWarDamageBonus()
            {
                if (!IsWarActive)
                    return 0f;

                // Tier thresholds mirror TryWarcry's choice; tiers 1 to 4 map to 0.08, 0.12, 0.17
                // and 0.20 with the fallbacks.
                float bonus = _warTier >= 4
                    ? LNE_RaceServerConfig.OrcFuryWarDamageWaaagh?.Value ?? 0.20f
                    : _warTier == 3
                        ? LNE_RaceServerConfig.OrcFuryWarDamageMajor?.Value ?? 0.17f
                        : _warTier == 2
                            ? LNE_RaceServerConfig.OrcFuryWarDamageFrenzy?.Value ?? 0.12f
                            : LNE_RaceServerConfig.OrcFuryWarDamageBase?.Value ?? 0.08f;
                // At tier 4 the bonus moves toward the Fader value with boss progress, so it lies
                // between 0.20 and 0.22 with the fallbacks.
                if (_warTier >= 4)
                    bonus = Mathf.Lerp(bonus, LNE_RaceServerConfig.OrcFuryWarDamageFader?.Value ?? 0.22f,
                        LNE_DeepNorthProgress.Between(GetBossTier(_player), 6, 8));
                return Mathf.Max(0f, bonus);
            }

            internal float GetWarStaminaModifier()
            {
                if (!IsWarActive) return 0f;
                float cost = _warTier >= 4
                    ? LNE_RaceServerConfig.OrcFuryWarStaminaWaaagh?.Value ?? 0.25f
                    : _warTier == 3
                        ? LNE_RaceServerConfig.OrcFuryWarStaminaMajor?.Value ?? 0.20f
                        : _warTier == 2
                            ? LNE_RaceServerConfig.OrcFuryWarStaminaFrenzy?.Value ?? 0.15f
                            : LNE_RaceServerConfig.OrcFuryWarStaminaBase?.Value ?? 0.10f;
                // Returned negative so the stamina patch can add it to 1 as a reduction.
                return -cost;
            }

            internal float GetMovementModifier()
            {
                if (IsWarActive)
                {
                    // War tier 1 gives no speed bonus; tiers 2 to 4 give 0.05, 0.08 and 0.10 with
                    // the fallbacks.
                    return _warTier >= 4 ? LNE_RaceServerConfig.OrcFuryWarSpeedWaaagh?.Value ?? 0.10f
                        : _warTier == 3 ? LNE_RaceServerConfig.OrcFuryWarSpeedMajor?.Value ?? 0.08f
                            : _warTier == 2 ? LNE_RaceServerConfig.OrcFuryWarSpeedFrenzy?.Value ?? 0.05f : 0f;
                }
                // Fatigue returns a negative value keyed to the tier that caused it, from -0.05
                // after tier 1 to -0.15 after tier 4.
                return InFatigue
                    ? -(_warTier >= 4 ? LNE_RaceServerConfig.OrcFuryFatigueSpeedWaaagh?.Value ?? 0.15f
                        : _warTier == 3 ? LNE_RaceServerConfig.OrcFuryFatigueSpeedMajor?.Value ?? 0.12f
                            : _warTier == 2 ? LNE_RaceServerConfig.OrcFuryFatigueSpeedFrenzy?.Value ?? 0.10f
                                : LNE_RaceServerConfig.OrcFuryFatigueSpeedBase?.Value ?? 0.05f)
                    : 0f;
            }

            private float GetWarDuration(int tier)
            {
                float baseDuration = tier >= 4 ? LNE_RaceServerConfig.OrcFuryWarDurationWaaagh?.Value ?? 10f
                    : tier == 3 ? LNE_RaceServerConfig.OrcFuryWarDurationMajor?.Value ?? 8f
                        : tier == 2 ? LNE_RaceServerConfig.OrcFuryWarDurationFrenzy?.Value ?? 7f
                            : LNE_RaceServerConfig.OrcFuryWarDurationBase?.Value ?? 6f;
                // From boss tier 4, a tier 4 war lasts the Moder bonus longer: 10 + 1 = 11 s with
                // the fallbacks. No duration goes below 0.5 s.
                if (tier >= 4 && GetBossTier(_player) >= 4)
                    baseDuration += LNE_RaceServerConfig.OrcFuryModerDurationBonus?.Value ?? 1f;
                return Mathf.Max(0.5f, baseDuration);
            }

            private float GetFatigueDuration(int tier)
            {
                float baseDuration = GetBaseFatigueDuration(tier);
                // From boss tier 5, fatigue is shortened by up to 95%; the 0.35 fallback turns 5 s
                // into 3.25 s.
                if (GetBossTier(_player) >= 5)
                    baseDuration *= 1f - Mathf.Clamp(
                        LNE_RaceServerConfig.OrcFuryYagluthFatigueReduction?.Value ?? 0.35f, 0f, 0.95f);
                return baseDuration;
            }

            private float GetBaseFatigueDuration(int tier)
            {
                return tier >= 4 ? Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFatigueDurationWaaagh?.Value ?? 5f)
                    : tier == 3 ? Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFatigueDurationMajor?.Value ?? 4f)
                        : tier == 2 ? Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFatigueDurationFrenzy?.Value ?? 3f)
                            : Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryFatigueDurationBase?.Value ?? 2f);
            }

            private float GetDecayDelay()
            {
                float delay = LNE_RaceServerConfig.OrcFuryDecayDelay?.Value ?? DefaultDecayDelay;
                // From boss tier 4 the orc gets extra time before decay starts: 8 + 4 = 12 s with
                // the fallbacks.
                if (GetBossTier(_player) >= 4)
                    delay += LNE_RaceServerConfig.OrcFuryModerDecayGrace?.Value ?? 4f;
                return Mathf.Max(0f, delay);
            }

            private float GetDecayRate()
            {
                return Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryDecayPerSecond?.Value ?? DefaultDecayRate);
            }

            /// <summary>
            /// Spends all Fury to start a war whose tier depends on how much was stored. It needs
            /// at least the minimum (25 fallback) and no running war or fatigue.
            /// </summary>
            private void TryWarcry()
            {
                if (!IsOrc || IsWarActive || InFatigue)
                    return;

                float minimum = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryWarMinimumFury?.Value ?? 25f);
                if (_fury + 0.001f < minimum)
                    return;

                // A full bar gives tier 4, 75 or more gives 3, 50 or more gives 2, and anything
                // else gives 1. The 75 and 50 marks are fixed, so a configured maximum below 75
                // can jump straight from tier 2 to tier 4.
                _warTier = _fury >= GetMaximumFury() - 0.01f ? 4 : _fury >= 75f ? 3 : _fury >= 50f ? 2 : 1;

                SetFury(0f, true);
                _warEndsAt = Time.time + GetWarDuration(_warTier);
                // Clears leftover fatigue so the new war's fatigue starts cleanly when it ends.
                _fatigueEndsAt = 0f;
                _pulseUntil = Time.unscaledTime + 0.4f;

                // Only the green orc prefab casts the taunt; a failure is logged and does not stop
                // the war cry.
                if (string.Equals(GetCurrentRacePrefab(_player), GreenOrcPrefab, StringComparison.OrdinalIgnoreCase))
                {
                    try { LNE_OrcWarcryTaunt.Cast(_player, _warTier); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[LNE Orc] War cry taunt: " + e.Message); }
                }

                try
                {
                    string label = _warTier >= 4 ? "¡WAAAGH!"
                        : _warTier >= 3 ? LNE_Localization.Select("Frenesí mayor", "Greater Frenzy")
                            : _warTier >= 2 ? LNE_Localization.Select("Frenesí", "Frenzy")
                                : LNE_Localization.Select("Furia de guerra", "War Fury");
                    _player.Message(MessageHud.MessageType.Center, label, 0, null);
                }
                catch { }
            }

            /// <summary>
            /// Arming only checks that enough Fury exists; the cost is paid when a melee hit
            /// consumes it in TryConsumeDemolisher. It cannot be armed during war, fatigue or while
            /// already armed.
            /// </summary>
            private void TryPrepareDemolisher()
            {
                if (!IsOrc || IsWarActive || InFatigue || _demolisherExpiresAt > Time.time)
                    return;

                int tier = GetBossTier(_player);
                float cost = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryDemolisherCost?.Value ?? DefaultDemolisherCost);
                if (tier >= 6)
                    cost *= Mathf.Clamp01(1f - (LNE_RaceServerConfig.OrcFuryQueenCostReduction?.Value ?? 0.2f));
                if (_fury + 0.001f < cost)
                    return;

                // The armed window lasts the configured timeout, 8 s by fallback and never under
                // 0.5 s.
                _demolisherExpiresAt = Time.time + Mathf.Max(0.5f, LNE_RaceServerConfig.OrcFuryDemolisherTimeout?.Value ?? DefaultDemolisherTimeout);
                _pulseUntil = Time.unscaledTime + 0.25f;

                try { _player.Message(MessageHud.MessageType.Center, LNE_Localization.Select("Golpe Demoledor preparado", "Demolisher Strike ready"), 0, null); }
                catch { }
            }

            private bool GameplayInputAllowed()
            {
                if (Console.IsVisible() || Menu.IsVisible())
                    return false;
                if (Chat.instance != null && Chat.instance.HasFocus())
                    return false;
                try
                {
                    if (TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                        || Hud.IsPieceSelectionVisible() || GameCamera.InFreeFly())
                        return false;
                }
                catch { }
                // Called only for the local player, so _player is set here.
                return !_player.IsDead() && !InventoryGui.IsVisible();
            }

            /// <summary>
            /// Builds the HUD lazily once Hud.instance exists and re-shows it after HideHud.
            /// </summary>
            private void EnsureHud()
            {
                if (_hudRoot == null)
                {
                    if (Hud.instance == null)
                        return;
                    CreateHud();
                }

                if (!_hudRoot.activeSelf)
                    _hudRoot.SetActive(true);
            }

            /// <summary>
            /// Builds the panel under the game HUD, anchored at bottom centre 150 px up. Children
            /// draw in creation order, so the inner panel and the ability backings go first and the
            /// frame panel is drawn over them.
            /// </summary>
            private void CreateHud()
            {
                _hudRoot = new GameObject("LNE_OrcFuryHUD");
                _hudRoot.transform.SetParent(Hud.instance.transform, false);
                RectTransform root = _hudRoot.AddComponent<RectTransform>();
                root.anchorMin = new Vector2(0.5f, 0f);
                root.anchorMax = new Vector2(0.5f, 0f);
                root.pivot = new Vector2(0.5f, 0f);
                root.sizeDelta = new Vector2(440f, 110f);
                root.anchoredPosition = new Vector2(0f, 150f);

                // Slightly larger backing for the compact ability frames.
                GameObject innerFrameObject = CreateRect(_hudRoot.transform, "InnerPanel",
                    new Vector2(-18f, 0f), new Vector2(214f, 56f));
                Image innerFrame = innerFrameObject.AddComponent<Image>();
                innerFrame.sprite = LNE_EmbeddedIconLoader.LoadSprite(PanelInnerFile);
                innerFrame.type = Image.Type.Simple;
                // When the embedded sprite is missing, a plain dark colour stands in so the panel
                // stays visible.
                innerFrame.color = innerFrame.sprite != null ? Color.white : new Color(0.12f, 0.07f, 0.03f, 0.96f);
                innerFrame.raycastTarget = false;

                CreateHudBacking(_hudRoot.transform, "WarcryBacking", new Vector2(119f, 0f),
                    new Vector2(46f, 52f), new Color(0.012f, 0.009f, 0.005f, 0.78f));
                CreateHudBacking(_hudRoot.transform, "DemolisherBacking", new Vector2(166f, 0f),
                    new Vector2(46f, 52f), new Color(0.012f, 0.009f, 0.005f, 0.78f));

                GameObject panelObject = CreateRect(_hudRoot.transform, "Panel", Vector2.zero,
                    new Vector2(440f, 110f));
                Image panel = panelObject.AddComponent<Image>();
                panel.sprite = LNE_EmbeddedIconLoader.LoadSprite(PanelFrameFile);
                panel.type = Image.Type.Simple;
                panel.color = panel.sprite != null ? Color.white : new Color(0.06f, 0.035f, 0.015f, 0.96f);
                panel.raycastTarget = false;

                GameObject titleObject = CreateRect(panelObject.transform, "Title", new Vector2(-18f, 21f),
                    new Vector2(208f, 19f));
                Text title = titleObject.AddComponent<Text>();
                ConfigureText(title, 12, TextAnchor.MiddleCenter, new Color(0.93f, 0.65f, 0.25f));
                _titleText = title;
                title.text = LNE_Localization.Select("FURIA DE GUERRA", "WAR FURY");

                GameObject barObject = CreateRect(panelObject.transform, "FuryBar",
                    new Vector2(-18f, -2f), new Vector2(208f, 22f));
                Image barBack = barObject.AddComponent<Image>();
                barBack.color = new Color(0.1f, 0.065f, 0.03f, 0.68f);
                barBack.raycastTarget = false;

                GameObject trackObject = CreateStretch(barObject.transform, "Track",
                    new Vector2(5f, 0f), new Vector2(-5f, 0f));
                Image track = trackObject.AddComponent<Image>();
                track.color = new Color(0.035f, 0.022f, 0.012f, 0.88f);
                track.raycastTarget = false;

                // The RectMask2D clips the fill to the track's inner area.
                GameObject fillClip = CreateStretch(trackObject.transform, "FillClip");
                fillClip.AddComponent<RectMask2D>();
                _fillRect = fillClip.GetComponent<RectTransform>();
                GameObject fillObject = CreateStretch(fillClip.transform, "Fill");
                RectTransform fillRect = fillObject.GetComponent<RectTransform>();
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = Vector2.one;
                fillRect.offsetMin = Vector2.zero;
                fillRect.offsetMax = Vector2.zero;
                _fillImage = fillObject.AddComponent<Image>();
                _fillImage.sprite = LNE_EmbeddedIconLoader.LoadSprite(BarFillFile);
                _fillUsesArt = _fillImage.sprite != null;
                // The fill is a horizontal Filled image from the left; UpdateHud drives it through
                // fillAmount.
                _fillImage.type = Image.Type.Filled;
                _fillImage.fillMethod = Image.FillMethod.Horizontal;
                _fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
                _fillImage.fillClockwise = true;
                if (_fillUsesArt)
                    _fillImage.color = Color.white;
                else
                {
                    _fillImage.sprite = GetHudSolidSprite();
                    _fillImage.color = new Color(0.35f, 0.72f, 0.12f, 0.95f);
                }
                _fillImage.raycastTarget = false;

                GameObject valueObject = CreateStretch(barObject.transform, "Value");
                _furyText = valueObject.AddComponent<Text>();
                ConfigureText(_furyText, 13, TextAnchor.MiddleCenter, Color.white);

                CreateAbilitySlot(panelObject.transform, "Warcry", new Vector2(119f, 0f),
                    WarcryIconFile, out _warIcon, out _warText);
                CreateAbilitySlot(panelObject.transform, "Demolisher", new Vector2(166f, 0f),
                    DemolisherIconFile, out _demolisherIcon, out _demolisherText);
                // Hands the root to the shared compact HUD layout for the "Orc" race.
                LNE_CompactRaceHud.Configure(_hudRoot, "Orc");

                _hudRoot.SetActive(true);
            }

            /// <summary>
            /// Builds a 44x48 slot with a 2 px inset icon and an outlined label; the out parameters
            /// let UpdateHud change both later.
            /// </summary>
            private void CreateAbilitySlot(Transform parent, string name, Vector2 position,
                string iconFile, out Image icon, out Text label)
            {
                GameObject slot = CreateRect(parent, name, position, new Vector2(44f, 48f));
                Image slotBackground = slot.AddComponent<Image>();
                slotBackground.color = new Color(0.01f, 0.008f, 0.004f, 0.24f);
                slotBackground.raycastTarget = false;
                GameObject iconObject = CreateStretch(slot.transform, "Icon",
                    new Vector2(2f, 2f), new Vector2(-2f, -2f));
                icon = iconObject.AddComponent<Image>();
                icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFile);
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                GameObject textObject = CreateStretch(slot.transform, "Label");
                label = textObject.AddComponent<Text>();
                ConfigureText(label, 9, TextAnchor.MiddleCenter, Color.white);
                Outline outline = textObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
                outline.effectDistance = new Vector2(1f, -1f);
            }

            private void UpdateHud()
            {
                if (_hudRoot == null)
                    return;

                float maximum = GetMaximumFury();
                // For example, 37.6 Fury of 100 gives a 0.376 fill and the text "38 / 100".
                float ratio = maximum > 0f ? Mathf.Clamp01(_fury / maximum) : 0f;
                if (_fillRect != null)
                {
                    _fillRect.anchorMax = Vector2.one;
                }
                if (_fillImage != null)
                    _fillImage.fillAmount = ratio;
                if (_titleText != null) _titleText.text = LNE_Localization.Select("FURIA DE GUERRA", "WAR FURY");
                if (_furyText != null) _furyText.text = Mathf.RoundToInt(_fury) + " / " + Mathf.RoundToInt(maximum);

                bool warReady = _fury >= Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryWarMinimumFury?.Value ?? 25f) && !IsWarActive && !InFatigue;
                SetAbility(_warIcon, _warText, "V", warReady, IsWarActive ? LNE_Localization.Select("ACTIVO", "ACTIVE") : InFatigue ? LNE_Localization.Select("AGOTADO", "EXHAUSTED") : "");
                // The Demolisher slot lights whenever the cost is affordable outside fatigue, and
                // shows the ready label only while a strike is armed.
                bool demolisherReady = _fury >= GetDemolisherCost() && !InFatigue;
                SetAbility(_demolisherIcon, _demolisherText, "H", demolisherReady, _demolisherExpiresAt > Time.time ? LNE_Localization.Select("LISTO", "READY") : "");
            }

            /// <summary>
            /// Repeats the cost rule of TryConsumeDemolisher and TryPrepareDemolisher, including
            /// the tier 6 reduction.
            /// </summary>
            private float GetDemolisherCost()
            {
                float cost = Mathf.Max(0f, LNE_RaceServerConfig.OrcFuryDemolisherCost?.Value ?? DefaultDemolisherCost);
                if (GetBossTier(_player) >= 6)
                    cost *= Mathf.Clamp01(1f - (LNE_RaceServerConfig.OrcFuryQueenCostReduction?.Value ?? 0.2f));
                return cost;
            }

            private static void SetAbility(Image icon, Text label, string key, bool ready, string state)
            {
                // Unavailable abilities dim to 42% alpha instead of hiding.
                if (icon != null) icon.color = new Color(1f, 1f, 1f, ready ? 1f : 0.42f);
                // The label always shows the key letter, with the state on a second line when
                // there is one.
                if (label != null) label.text = string.IsNullOrWhiteSpace(state) ? key : key + "\n" + state;
            }

            private void UpdateHudPulse()
            {
                if (_hudRoot == null) return;
                // The configured scale is kept within 0.5..2 and multiplied by the movable
                // layout's own scale.
                float scale = Mathf.Clamp(LNE_RaceServerConfig.OrcFuryHudScale?.Value ?? 1f, 0.5f, 2f)
                    * LNE_MovableHudLayout.GetScale(_hudRoot);
                // A pulse window enlarges the HUD by 3.5%, and a tier 4 war adds a small sine
                // wobble of up to 0.008.
                float pulse = Time.unscaledTime < _pulseUntil ? 1.035f : 1f;
                if (IsWarActive && _warTier >= 4)
                    pulse += Mathf.Sin(Time.unscaledTime * 4f) * 0.008f;
                _hudRoot.transform.localScale = new Vector3(scale * pulse, scale * pulse, 1f);
            }

            private void HideHud()
            {
                if (_hudRoot != null)
                    _hudRoot.SetActive(false);
            }

            /// <summary>
            /// Clears every HUD reference after destroying the root so EnsureHud builds a fresh
            /// panel next time.
            /// </summary>
            private void DestroyHud()
            {
                if (_hudRoot != null)
                    Destroy(_hudRoot);

                _hudRoot = null;
                _fillRect = null;
                _fillImage = null;
                _furyText = null;
                _titleText = null;
                _warIcon = null;
                _warText = null;
                _demolisherIcon = null;
                _demolisherText = null;
            }

            /// <summary>
            /// Also called when leaving the orc race, where Fury is reset too; the reset does not
            /// pulse the HUD.
            /// </summary>
            private void ResetCombatState(bool resetFury)
            {
                _warEndsAt = 0f;
                _fatigueEndsAt = 0f;
                _demolisherExpiresAt = 0f;
                _warTier = 0;
                if (resetFury)
                    SetFury(0f, false);
            }

            /// <summary>
            /// Creates a centre-anchored rect with a fixed size, placed relative to its parent's
            /// centre.
            /// </summary>
            private static GameObject CreateRect(Transform parent, string name, Vector2 position, Vector2 size)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                RectTransform rect = go.AddComponent<RectTransform>();
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = position;
                rect.sizeDelta = size;
                return go;
            }

            private static GameObject CreateHudBacking(Transform parent, string name, Vector2 position,
                Vector2 size, Color color)
            {
                GameObject backing = CreateRect(parent, name, position, size);
                Image image = backing.AddComponent<Image>();
                image.sprite = GetHudSolidSprite();
                image.color = color;
                image.raycastTarget = false;
                return backing;
            }

            /// <summary>
            /// The sprite is cached in a static field, so all HUDs share one instance; on failure
            /// it stays null and is retried on the next call.
            /// </summary>
            private static Sprite GetHudSolidSprite()
            {
                if (_hudSolidSprite != null)
                    return _hudSolidSprite;

                try
                {
                    _hudSolidSprite = Sprite.Create(Texture2D.whiteTexture,
                        new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                    _hudSolidSprite.name = "LNE_OrcFuryHudSolid";
                }
                catch { _hudSolidSprite = null; }

                return _hudSolidSprite;
            }

            /// <summary>
            /// Stretches to fill the parent, with optional inset offsets; offsetMax is given as
            /// negative values to shrink from the top-right.
            /// </summary>
            private static GameObject CreateStretch(Transform parent, string name,
                Vector2? min = null, Vector2? max = null)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent, false);
                RectTransform rect = go.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = min ?? Vector2.zero;
                rect.offsetMax = max ?? Vector2.zero;
                return go;
            }

            /// <summary>
            /// Uses the built-in Arial font with overflow allowed so values never wrap or get cut
            /// off, and adds an outline for contrast.
            /// </summary>
            private static void ConfigureText(Text text, int size, TextAnchor anchor, Color color)
            {
                text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = size;
                text.alignment = anchor;
                text.color = color;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.raycastTarget = false;
                Outline outline = text.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
                outline.effectDistance = new Vector2(1f, -1f);
            }
        }
    }
}
