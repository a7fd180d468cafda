/*
 * Implements a race's fire abilities for the local player. A chargeable fireball sits on one key
 * and a smoke cloud on another. Passives arm a melee fire bonus, chain damage to enemies that are
 * already burning, and leave burning ash. All of them are gated by a boss tier from 0 to 8 read
 * from the player's saved data. A Harmony postfix on Player.Update drives each frame: it animates
 * charge visuals for every player, then, for the local player only, runs the charge–release–fire
 * state machine, the ember pool, the HUD and a tick that frightens or smokes nearby monsters.
 * Costs are paid from Eitr first and the shortfall from a 0–100 ember pool, refilled by hits,
 * kills and sunlight or Ashlands. Local actions are sent to other clients as semicolon-separated
 * strings through a per-player relay component, and Receive rebuilds visuals from them; fireballs
 * spawned from messages carry no damage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// Linaje infernal tiefling. Dos habilidades activas, Bola de Fuego
    /// Viviente (V) y Humo del Abismo (H); Golpe Infernal, Conflagración y
    /// Ceniza de Ashlands son pasivas.
    /// </summary>
    internal static class LNE_TieflingInfernalSystem
    {
        // -- Personaje ------------------------------------------------------
        internal const string RacePrefab = "LNE_Tiefling";
        internal const string RpcFx = "LNE_Tiefling_Fx_V1";
        internal const string CompendiumLabel = "Legado infernal / Infernal legacy";

        /// <summary>
        /// Embedded sprite names loaded through LNE_EmbeddedIconLoader for the four HUD slots and
        /// the bar frame; a missing frame sprite falls back to a dark fill in StyleInfernalTrack.
        /// </summary>
        private const string FireballIcon = "LNE_TieflingFireballIcon.png";
        private const string SmokeIcon = "LNE_TieflingSmokeIcon.png";
        private const string StrikeIcon = "LNE_TieflingInfernalStrikeIcon.png";
        private const string ConflagrationIcon = "LNE_TieflingConflagrationIcon.png";
        private const string InfernalBarFrame = "LNE_TieflingBarFrame.png";

        /// <summary>
        /// Hold time in seconds below which a press counts as a tap: ChargeAt returns 0 until this
        /// passes, so a quick press throws an uncharged ball.
        /// </summary>
        private const float TapThreshold = 0.22f;
        /// <summary>
        /// Ceiling of the ember pool; it also serves as the factor that turns a 0..1 fraction into
        /// a percent in HUD labels and messages.
        /// </summary>
        private const float EmberMax = 100f;
        /// <summary>
        /// Most embers one fireball, smoke cloud or strike consumes for its bonus; TakeEmbers never
        /// takes more than the pool holds.
        /// </summary>
        private const float FireballEmberCap = 40f;
        private const float SmokeEmberCap = 30f;
        private const float StrikeEmberCap = 20f;
        /// <summary>
        /// Seconds an ignite record survives without a new hit before the sweep drops it; also the
        /// window in which a destroyed, low-health target still counts as a burning kill.
        /// </summary>
        private const float IgniteMemory = 6f;
        /// <summary>
        /// Seconds after the last fire hit during which a tracked enemy counts as burning, for the
        /// per-second ember trickle and for Conflagration.
        /// </summary>
        private const float BurningWindow = 5f;
        /// <summary>
        /// Conflagration links to at most this many burning enemies, nearest first.
        /// </summary>
        private const int ConflagrationMaxTargets = 6;

        // -- Desbloqueos por jefe (nivel 1..8) ------------------------------
        //  1 Eikthyr    Golpe Infernal (pasiva)
        //  2 El Sabio   Humo del Abismo [H]
        //  3 Tuétano    el humo ralentiza y la explosión crece
        //  4 Moder      Conflagración (pasiva)
        //  5 Yagluth    carga 25% más rápida, miedo mayor, humo ardiente
        //  6 La Reina   humo más grande y duradero
        //  7 Fader      Ceniza de Ashlands (pasiva)
        //  8 Deep North el legado entero
        internal static readonly float[] DefChargeMax = { 1.8f, 1.9f, 2f, 2.05f, 2.1f, 2.25f, 2.3f, 2.4f, 2.5f };
        /// <summary>
        /// At tier 0 with no config the held ball bursts after 5 s; OverloadTime still keeps the
        /// limit at least 0.5 s past full charge.
        /// </summary>
        internal static readonly float[] DefOverload = { 5f, 5.5f, 6f, 6.5f, 7f, 7.5f, 8f, 8.5f, 9f };
        internal static readonly float[] DefExplosion = { 1.5f, 1.6f, 1.7f, 2.1f, 2.2f, 2.6f, 2.7f, 2.9f, 3.1f };
        internal static readonly float[] DefSmokeRadius = { 3f, 3f, 3f, 3.5f, 3.5f, 4f, 4.5f, 4.5f, 5f };
        internal static readonly float[] DefSmokeDuration = { 8f, 8f, 8f, 9f, 9f, 10f, 12f, 12f, 13f };

        // -- Jefes personales -----------------------------------------------
        // Un jefe cuenta si el personaje guarda su marca propia del linaje o
        // la clave privada de Venture correspondiente.
        private static readonly string[] BossTokens = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };
        private static readonly string[] VentureKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };

        /// <summary>
        /// A boss counts when either source has it; the index must be 0..7 because both arrays are
        /// read directly.
        /// </summary>
        private static bool HasBoss(Player player, int index) => HasPersonal(player, "LNE_Tiefling_" + BossTokens[index]) || HasVenture(player, VentureKeys[index]);

        private static bool HasPersonal(Player player, string key)
        {
            // A key counts only when its value is non-blank and is neither "0" nor "false" in any
            // casing, so writing either of those clears the credit.
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            string value;
            return player.m_customData.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasVenture(Player player, string key)
        {
            // The last boss is delegated entirely to LNE_DeepNorthProgress. Every other key is
            // matched as a trimmed, case-insensitive entry of the comma-separated VV_PrivateKeys
            // string, and any exception reads as not found.
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                string list;
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out list) || string.IsNullOrWhiteSpace(list)) return false;
                foreach (string entry in list.Split(','))
                {
                    if (string.Equals(entry?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        // -- Reserva infernal: Eitr adicional del linaje --------------------
        internal static float InfernalReserve(int tier) => Curve(LNE_TieflingInfernalConfig.Reserve, DefReserve, tier);
        internal static readonly float[] DefReserve = { 24f, 26f, 28f, 30f, 32f, 35f, 38f, 42f, 45f };

        private static float RaceEitr(Player player)
        {
            // This sums extra Eitr from every ObleToSE_Stats effect, with negative values counted
            // as zero. A failure returns the sum gathered so far.
            float total = 0f;
            try
            {
                foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats race = status as ObleToSE_Stats;
                    if (race != null) total += Mathf.Max(0f, race.baseEitrExtra);
                }
            }
            catch { }
            return total;
        }

        // -- Control local --------------------------------------------------
        private enum Phase { None, Charging, Releasing }

        /// <summary>
        /// Local fireball state machine run by UpdateLocal. A key press moves None to Charging, key
        /// up moves Charging to Releasing, and Releasing returns to None once the ball has fired
        /// and the release gesture has played. Overload and cancel jump straight back to None.
        /// </summary>
        private static Phase _phase = Phase.None;
        /// <summary>
        /// Time.time when charging began; held time for charge level, overload and the charge bar
        /// is measured from here.
        /// </summary>
        private static float _chargeStart;
        private static float _releaseStart;
        /// <summary>
        /// Charge level 0..1 frozen at key release and read later by FireNow.
        /// </summary>
        private static float _chargeLevel;
        /// <summary>
        /// Boss tier snapshotted when charging starts, so charge time, overload time and stats stay
        /// fixed for the whole cast even if the tier changes mid-charge.
        /// </summary>
        private static int _chargeTier;
        /// <summary>
        /// Set once the ball has left during Releasing, so FireNow runs at most once per release.
        /// </summary>
        private static bool _fired;
        /// <summary>
        /// Cooldown deadlines in Time.time seconds; an ability is ready once Time.time reaches its
        /// deadline.
        /// </summary>
        private static float _fireballReadyAt;
        private static float _smokeReadyAt;
        /// <summary>
        /// Ember pool, kept between 0 and EmberMax on this client only; death, a race change or
        /// destruction of the local player resets it to 0.
        /// </summary>
        private static float _embers;
        /// <summary>
        /// Time of the last ember gain; decay starts only 10 s after it, and the -100 start lets
        /// decay apply at once.
        /// </summary>
        private static float _lastEmberGain = -100f;
        /// <summary>
        /// Next times for the 1 s burning trickle and the 0.5 s ignite sweep in UpdateEmbers.
        /// </summary>
        private static float _nextBurnGain;
        private static float _nextSweep;
        /// <summary>
        /// Infernal Strike is armed while Time.time is below this; 0 means disarmed.
        /// </summary>
        private static float _strikeUntil;
        /// <summary>
        /// When the armed strike was consumed; for 0.15 s after it, other hits of the same swing
        /// also receive _strikeBonus.
        /// </summary>
        private static float _strikeConsumedAt = -100f;
        /// <summary>
        /// Fire damage the strike adds, computed once when it is consumed and reused for the rest
        /// of the swing window.
        /// </summary>
        private static float _strikeBonus;
        /// <summary>
        /// Hand fire effect shown while the strike is armed; ClearStrike fades it out.
        /// </summary>
        private static GameObject _strikeGlow;

        /// <summary>
        /// Enemies this client has hit with fire, each with the time of the last hit and a health
        /// ratio. UpdateEmbers sweeps them and BurningAround reads them. Players are never added.
        /// </summary>
        private static readonly Dictionary<Character, Ignite> Ignited = new Dictionary<Character, Ignite>();
        /// <summary>
        /// Scratch list so the sweep can remove keys after enumerating, since a Dictionary cannot
        /// change during foreach.
        /// </summary>
        private static readonly List<Character> IgnitedRemove = new List<Character>();

        /// <summary>
        /// Key bindings fall back to V and H when the config entry is absent.
        /// </summary>
        private static KeyCode FireballKey => LNE_TieflingInfernalConfig.FireballKey?.Value ?? KeyCode.V;
        private static KeyCode SmokeKey => LNE_TieflingInfernalConfig.SmokeKey?.Value ?? KeyCode.H;

        /// <summary>
        /// Config readers that return the given default when the entry was never bound, so every
        /// value works before or without config.
        /// </summary>
        private static float Cfg(ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;
        private static int Cfg(ConfigEntry<int> entry, int fallback) => entry != null ? entry.Value : fallback;
        /// <summary>
        /// Example: tier 11 with the default tables gives index 8, and tier -1 gives index 0. A
        /// null config array, a shorter one or a null entry falls back to the default table.
        /// </summary>
        private static float Curve(ConfigEntry<float>[] entries, float[] defaults, int tier)
        {
            int index = Mathf.Clamp(tier, 0, defaults.Length - 1);
            if (entries != null && index < entries.Length && entries[index] != null) return entries[index].Value;
            return defaults[index];
        }

        /// <summary>
        /// Tier at which each passive or upgrade turns on, compared with GetBossTier using &gt;=.
        /// The defaults follow the boss list above: strike 1, smoke 2, slow 3, Conflagration 4,
        /// burning smoke 5, ash 7.
        /// </summary>
        private static int StrikeUnlock => Cfg(LNE_TieflingInfernalConfig.StrikeUnlockTier, 1);
        private static int SmokeUnlock => Cfg(LNE_TieflingInfernalConfig.SmokeUnlockTier, 2);
        private static int SmokeSlowUnlock => Cfg(LNE_TieflingInfernalConfig.SmokeSlowTier, 3);
        private static int ConflagrationUnlock => Cfg(LNE_TieflingInfernalConfig.ConflagrationUnlockTier, 4);
        private static int SmokeBurnUnlock => Cfg(LNE_TieflingInfernalConfig.SmokeBurnTier, 5);
        private static int AshUnlock => Cfg(LNE_TieflingInfernalConfig.AshUnlockTier, 7);

        // Yagluth acelera la carga un 25%; la sobrecarga siempre deja al
        // menos 0.5 s tras la carga completa.
        private static float ChargeTime(int tier) => Mathf.Max(0.3f, Cfg(LNE_TieflingInfernalConfig.FireballChargeTime, 2.4f) * (tier >= 5 ? 0.75f : 1f));
        /// <summary>
        /// Example: at tier 5 the charge takes 1.8 s and the table gives 7.5 s, so the result is
        /// 7.5 s. If that entry were configured to 1 s, the result would be 1.8 + 0.5 = 2.3 s.
        /// </summary>
        private static float OverloadTime(int tier) => Mathf.Max(ChargeTime(tier) + 0.5f, Curve(LNE_TieflingInfernalConfig.OverloadTime, DefOverload, tier));
        /// <summary>
        /// Reach of the fear aura at full charge: 5 m by default, 7 m from tier 5.
        /// </summary>
        private static float FearRadius(int tier) => tier >= 5 ? Cfg(LNE_TieflingInfernalConfig.FearRadiusYagluth, 7f) : Cfg(LNE_TieflingInfernalConfig.FearRadius, 5f);

        private static float ChargeAt(float held, int tier)
        {
            // Maps hold time to a 0..1 charge. Example at tier 0 with a 2.4 s charge time: holding
            // 1.31 s gives (1.31 - 0.22) / (2.4 - 0.22) = 0.5, and holding 0.2 s gives 0, a tap.
            // The denominator is floored at 0.1 so a charge time close to the tap threshold cannot
            // divide by zero or by a negative.
            if (held < TapThreshold) return 0f;
            return Mathf.Clamp01((held - TapThreshold) / Mathf.Max(0.1f, ChargeTime(tier) - TapThreshold));
        }

        /// <summary>
        /// Scales a tier-0 base value by boss tier and Elemental Magic skill through
        /// LNE_RaceProgression.AbilityDamage; fireball, strike, Conflagration, ash and smoke burn
        /// damage all go through it.
        /// </summary>
        private static float Power(Player player, float levelZero) => LNE_RaceProgression.AbilityDamage(levelZero, GetBossTier(player), player, Skills.SkillType.ElementalMagic);

        /// <summary>
        /// Share of each fire hit dealt as fire, the rest as blunt; clamped to 0..1 so the two
        /// parts always sum to the total.
        /// </summary>
        private static float BurnShare => Mathf.Clamp01(Cfg(LNE_TieflingInfernalConfig.FireballBurnShare, 0.55f));

        /// <summary>
        /// Ball values computed by Stats: Damage before distance falloff, blast Radius, flight
        /// Speed, visual Diameter and the 0..1 Charge that produced them.
        /// </summary>
        internal struct FireballStats { internal float Damage; internal float Radius; internal float Speed; internal float Diameter; internal float Charge; }

        internal static FireballStats Stats(Player player, int tier, float charge, float embers)
        {
            // Worked example at tier 0 with no config, charge 1 and 40 embers: damage is Power(18)
            // × 1.8 × 1.4, radius is 1.5 × 1.6 × 1.16 = 2.78 m, speed is 20 × 1.15 = 23, diameter
            // is 0.34 × 1.6 = 0.544. Charge 0 with no embers gives Power(18), 1.5 m, 20 and 0.34.
            charge = Mathf.Clamp01(charge);
            float maxMultiplier = Curve(LNE_TieflingInfernalConfig.ChargeMaxMultiplier, DefChargeMax, tier);
            FireballStats stats = new FireballStats();
            stats.Charge = charge;
            stats.Damage = Power(player, Cfg(LNE_TieflingInfernalConfig.FireballDamage, 18f)) * (1f + (maxMultiplier - 1f) * charge) * (1f + 0.01f * embers);
            stats.Radius = Curve(LNE_TieflingInfernalConfig.ExplosionRadius, DefExplosion, tier) * (1f + 0.6f * charge) * (1f + 0.004f * embers);
            stats.Speed = Cfg(LNE_TieflingInfernalConfig.FireballSpeed, StrikeEmberCap) * (1f + 0.15f * charge);
            stats.Diameter = 0.34f * (1f + 0.6f * charge);
            return stats;
        }

        // -- Detección del personaje ----------------------------------------
        internal static bool IsTiefling(Player player)
        {
            // The race name is compared case-insensitively with RacePrefab; a player with no
            // recorded race yields an empty name and is not a tiefling.
            return player != null && string.Equals(CurrentRacePrefab(player), RacePrefab, StringComparison.OrdinalIgnoreCase);
        }

        private static string CurrentRacePrefab(Player player)
        {
            // Tries three sources in order and returns the first non-blank name: the
            // LNE_CurrentRacePrefab custom-data key, the drop prefab of the racial equipment item,
            // then the race string in the network object's ZDO. Each step swallows its own
            // exception so a failure falls through to the next; if all fail, the result is empty.
            if (player == null) return "";
            try
            {
                string r;
                if (player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out r) && !string.IsNullOrWhiteSpace(r)) return CleanName(r);
            }
            catch { }
            try
            {
                Systems.LNE_RacialEquipment eq = player.GetComponent<Systems.LNE_RacialEquipment>();
                if (eq?.CurrentRaceItem?.m_dropPrefab != null) return CleanName(eq.CurrentRaceItem.m_dropPrefab.name);
            }
            catch { }
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    string h = player.m_nview.GetZDO()?.GetString(Systems.LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (!string.IsNullOrWhiteSpace(h)) return CleanName(h);
                }
            }
            catch { }
            return "";
        }

        private static string CleanName(string value)
        {
            string clean = (value ?? "").Trim();
            // Strips a trailing "(Clone)", 7 characters, so "LNE_Tiefling(Clone)" compares equal
            // to RacePrefab.
            if (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(0, clean.Length - 7).Trim();
            return clean;
        }

        internal static int GetBossTier(Player player)
        {
            // Builds a mask with LNE_RaceProgression.MaskBit(i + 1) for each boss i the player
            // has, turns it into a tier with TierFromMask and clamps it to 0..8. The result is
            // cached for 1 s for the last player asked only, so alternating calls for different
            // players recompute every time.
            if (player == null) return 0;
            if (player == _tierPlayer && Time.time < _tierCacheUntil) return _tierCache;
            int mask = 0;
            for (int i = 0; i < BossTokens.Length; i++)
            {
                if (HasBoss(player, i)) mask |= LNE_RaceProgression.MaskBit(i + 1);
            }

            int tier = Mathf.Clamp(LNE_RaceProgression.TierFromMask(mask), 0, 8);
            _tierPlayer = player;
            _tierCache = tier;
            _tierCacheUntil = Time.time + 1f;
            return tier;
        }

        /// <summary>
        /// One-entry cache behind GetBossTier.
        /// </summary>
        private static Player _tierPlayer;
        private static int _tierCache;
        private static float _tierCacheUntil;

        // -- Actualización local --------------------------------------------
        private static void UpdateLocal(Player player)
        {
            // The local flow runs only for a living tiefling; otherwise active effects are torn
            // down every frame.
            bool alive = IsTiefling(player) && !player.IsDead();
            try
            {
                // HUD exceptions are logged once by WarnHud and never stop the ability logic
                // below.
                EnsureHud();
                UpdateHud(player, alive);
            }
            catch (Exception ex) { WarnHud(ex); }
            if (!alive)
            {
                // Death or a race change cancels the charge without the half-cooldown penalty,
                // drops the armed strike, empties embers and forgets ignite records. The charge
                // bar is still refreshed so it hides.
                if (_phase != Phase.None) CancelCharge(player, false);
                if (_strikeUntil > 0f || _strikeGlow != null) ClearStrike(player, true);
                _embers = 0f;
                Ignited.Clear();
                SafeChargeBar(player);
                return;
            }

            // Embers update before input so costs paid this frame see the current pool; an expired
            // strike window is cleared next.
            UpdateEmbers(player);
            if (_strikeUntil > 0f && Time.time >= _strikeUntil) ClearStrike(player, true);

            switch (_phase)
            {
                case Phase.None:
                    // Charging starts only on the frame the key goes down, and only when no menu,
                    // chat, console, inventory or map holds input.
                    if (!GameplayInputBlocked() && Input.GetKeyDown(FireballKey)) TryBeginCharge(player);
                    break;
                case Phase.Charging:
                    // Right click cancels with the message and half cooldown; it is tested before
                    // overload and release, so it wins when both happen on one frame.
                    if (Input.GetMouseButtonDown(1) && !GameplayInputBlocked())
                    {
                        CancelCharge(player, true);
                        break;
                    }
                    float held = Time.time - _chargeStart;
                    // Overload is tested before key release, so holding past the limit bursts even
                    // on the frame the key is let go.
                    if (held >= OverloadTime(_chargeTier))
                    {
                        Overload(player);
                    }
                    else if (!Input.GetKey(FireballKey))
                    {
                        // Letting go of the key freezes the charge level from the time held.
                        BeginRelease(player, held);
                    }
                    break;
                case Phase.Releasing:
                    // El proyectil sale a mitad del gesto de lanzamiento; sin
                    // clip propio, casi de inmediato tras soltar la tecla.
                    float since = Time.time - _releaseStart;
                    // Fire time is 0.38 s into the release when a release clip plays, and 0.05 s
                    // otherwise.
                    float fireTime = HasReleaseClip(player) ? ReleaseFireTime : ReleaseFireTimeNoClip;
                    if (!_fired && since >= fireTime)
                    {
                        // The flag is set before FireNow so an exception inside it cannot cause a
                        // second launch on a later frame.
                        _fired = true;
                        FireNow(player);
                    }
                    // Releasing ends once the ball has fired and both 0.05 s past the fire time
                    // and the release length have passed; a new charge cannot begin until then.
                    // Example with a 0.9 s clip: max(0.38 + 0.05, 0.9) = 0.9 s.
                    if (_fired && since >= Mathf.Max(fireTime + ReleaseFireTimeNoClip, ReleaseLength(player))) _phase = Phase.None;
                    break;
            }

            // Smoke can be cast only while no fireball is in progress.
            if (_phase == Phase.None && !GameplayInputBlocked() && Input.GetKeyDown(SmokeKey)) TryCastSmoke(player);
            SafeChargeBar(player);
        }

        /// <summary>
        /// True while the local player stands inside any active smoke cloud; exposed for other
        /// classes to read.
        /// </summary>
        internal static bool LocalHidden => _hidden;
        private static bool _hidden;

        private static void UpdateVeil(Player player)
        {
            // The test point is half a metre above the feet, and the message shows only on the
            // frame the player enters.
            bool inside = LNE_TieflingSmokeCloud.Active.Count > 0 && !player.IsDead() && LNE_TieflingSmokeCloud.Inside(player.transform.position + Vector3.up * 0.5f);
            if (inside && !_hidden) player.Message(MessageHud.MessageType.TopLeft, T("Oculto en el humo: los monstruos no te ven ni te oyen.", "Hidden in the smoke: monsters cannot see or hear you."));
            _hidden = inside;
            // Alpha moves toward 1 or 0 at 2.5 per second, so the veil takes 0.4 s to appear or
            // fade fully.
            _veilAlpha = Mathf.MoveTowards(_veilAlpha, inside ? 1f : 0f, Time.deltaTime * 2.5f);
            // Fully faded: the overlay is hidden and not created.
            if (_veilAlpha <= 0.001f)
            {
                if (_veil != null && _veil.activeSelf) _veil.SetActive(false);
                return;
            }
            if (_veil == null)
            {
                // The overlay is built lazily under the game HUD and placed first, so other HUD
                // elements draw over it. It stretches over the whole screen and ignores raycasts,
                // so it never takes clicks.
                if (Hud.instance == null) return;
                _veil = new GameObject("LNE_TieflingSmokeVeil");
                _veil.transform.SetParent(Hud.instance.transform, false);
                _veil.transform.SetAsFirstSibling();
                RectTransform rect = _veil.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                _veilImage = _veil.AddComponent<Image>();
                _veilImage.raycastTarget = false;
                _veilImage.sprite = VeilSprite();
            }
            if (!_veil.activeSelf) _veil.SetActive(true);
            // A dark tint whose opacity follows the fade, at most 0.85 times the sprite's own
            // alpha.
            _veilImage.color = new Color(0.02f, 0.01f, 0.03f, 0.85f * _veilAlpha);
        }

        private static GameObject _veil;
        private static Image _veilImage;
        private static float _veilAlpha;

        // En PvP, el humo enemigo ciega unos segundos al jugador que alcanza.
        private static GameObject _blind;
        private static Image _blindImage;
        private static float _blindUntil;
        private static float _blindAlpha;
        /// <summary>
        /// Instance IDs of enemy clouds that have already blinded this player, so each cloud blinds
        /// once however long the player stays in it; cleared when no clouds remain.
        /// </summary>
        private static readonly HashSet<int> BlindedBy = new HashSet<int>();

        private static void UpdateBlind(Player player)
        {
            // On first contact with an enemy cloud, as judged by
            // LNE_TieflingSmokeCloud.EnemyCloudAt, blindness is extended by the configured seconds
            // clamped to 0..15. A second cloud can only lengthen the blindness, never shorten it,
            // and 0 seconds disables it.
            if (LNE_TieflingSmokeCloud.Active.Count == 0) BlindedBy.Clear();
            else if (!player.IsDead())
            {
                LNE_TieflingSmokeCloud blind = LNE_TieflingSmokeCloud.EnemyCloudAt(player, player.transform.position + Vector3.up * 0.5f);
                if (blind != null && BlindedBy.Add(blind.GetInstanceID()))
                {
                    float seconds = Mathf.Clamp(Cfg(LNE_TieflingInfernalConfig.SmokeBlindSeconds, 3f), 0f, 15f);
                    if (seconds > 0f)
                    {
                        _blindUntil = Mathf.Max(_blindUntil, Time.time + seconds);
                        player.Message(MessageHud.MessageType.Center, T("¡El humo del abismo te ciega!", "The abyssal smoke blinds you!"));
                    }
                }
            }
            // Death ends blindness at once; the overlay still fades out.
            if (player.IsDead()) _blindUntil = 0f;
            bool blinded = Time.time < _blindUntil;
            // Fades in fast, at 6 per second or about 0.17 s, and out slowly, at 1.1 per second or
            // about 0.9 s.
            _blindAlpha = Mathf.MoveTowards(_blindAlpha, blinded ? 1f : 0f, Time.deltaTime * (blinded ? 6f : 1.1f));
            if (_blindAlpha <= 0.001f)
            {
                if (_blind != null && _blind.activeSelf) _blind.SetActive(false);
                return;
            }
            if (_blind == null)
            {
                if (Hud.instance == null) return;
                _blind = new GameObject("LNE_TieflingSmokeBlind");
                _blind.transform.SetParent(Hud.instance.transform, false);
                _blind.transform.SetAsFirstSibling();
                RectTransform rect = _blind.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                _blindImage = _blind.AddComponent<Image>();
                _blindImage.raycastTarget = false;
            }
            if (!_blind.activeSelf) _blind.SetActive(true);
            // A plain near-black rectangle with no sprite, at most 95% opaque.
            _blindImage.color = new Color(0.02f, 0.008f, 0.03f, 0.95f * _blindAlpha);
        }

        private static Sprite _veilSprite;

        // Degradado radial del velo: centro más claro y bordes opacos.
        private static Sprite VeilSprite()
        {
            // Built once and kept across scene loads. Each pixel's alpha is 0.22 + 0.78 × ((d -
            // 0.3) / 0.95)^1.4, clamped, where d is the distance from the centre. Pixels with d up
            // to 0.3 get alpha 0.22 × 255 ≈ 56, and from d = 1.25 outward they are fully opaque.
            // The colour is white so the Image tint decides the hue.
            if (_veilSprite != null) return _veilSprite;
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "LNE_TieflingSmokeVeil" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Pixel centres are mapped into -1..1, so the corners reach d ≈ 1.41.
                    float nx = (x + 0.5f) / 128f * 2f - 1f;
                    float ny = (y + 0.5f) / 128f * 2f - 1f;
                    float distance = Mathf.Sqrt(nx * nx + ny * ny);
                    float falloff = Mathf.Pow(Mathf.Clamp01((distance - 0.3f) / 0.95f), 1.4f);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(TapThreshold + 0.78f * falloff)));
                }
            }
            texture.SetPixels32(pixels);
            // Passing true for makeNoLongerReadable frees the CPU copy of the pixels after upload.
            texture.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            _veilSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            UnityEngine.Object.DontDestroyOnLoad(_veilSprite);
            return _veilSprite;
        }

        private static bool _hudWarned;

        private static void WarnHud(Exception ex)
        {
            // Only the first HUD exception of the session is logged, so an error that repeats
            // every frame does not flood the log.
            if (_hudWarned) return;
            _hudWarned = true;
            Debug.LogWarning("[LNE Tiefling] HUD: " + ex.Message);
        }

        private static void SafeChargeBar(Player player)
        {
            // Wraps the charge bar so a UI failure cannot interrupt the ability state.
            try { UpdateChargeBar(player); }
            catch (Exception ex) { WarnHud(ex); }
        }

        // -- Carga ------------------------------------------------------------
        private static void TryBeginCharge(Player player)
        {
            if (Time.time < _fireballReadyAt)
            {
                // Remaining cooldown is rounded up: 0.2 s left shows as 1 s.
                player.Message(MessageHud.MessageType.Center, T("Bola de Fuego Viviente en recarga: ", "Living Fireball cooldown: ") + Mathf.CeilToInt(_fireballReadyAt - Time.time) + " s.");
                return;
            }
            // Base cost defaults to 10, and CanPay counts embers as well as Eitr.
            float raw = Cfg(LNE_TieflingInfernalConfig.FireballCost, 10f);
            if (!CanPay(player, raw))
            {
                ShowNoResource(player, raw);
                return;
            }
            // The base cost is paid on the key press, so a later cancel, overload or death does
            // not refund it.
            Pay(player, raw);
            _phase = Phase.Charging;
            _chargeStart = Time.time;
            // The tier captured here drives charge time, overload and stats for this cast.
            _chargeTier = GetBossTier(player);
            _chargeLevel = 0f;
            _fired = false;
            // StartVisual builds the orb, the fear aura and the arm animation; other clients make
            // the same call from the C;1 message below.
            StartVisual(player, _chargeTier);
            Send(player, "C;1;" + _chargeTier);
        }

        // Sin clip de lanzamiento propio, el disparo ocurre con este margen
        // tras soltar la tecla.
        private const float ReleaseFireTimeNoClip = 0.05f;
        // Con clip de lanzamiento, el disparo ocurre en este punto del gesto.
        private const float ReleaseFireTime = 0.38f;

        private static void BeginRelease(Player player, float held)
        {
            // The release message carries both the charge level and the tier, so a client that
            // missed the start message can still build the visual before playing the release.
            _chargeLevel = ChargeAt(held, _chargeTier);
            _phase = Phase.Releasing;
            _releaseStart = Time.time;
            _fired = false;
            BeginReleaseVisual(player, _chargeLevel);
            Send(player, "C;2;" + F(_chargeLevel) + ";" + _chargeTier);
        }

        private static void FireNow(Player player)
        {
            int tier = _chargeTier;
            // Runs once per release. It pays the charge cost scaled by charge, takes up to 40
            // embers for bonus damage and radius, spawns the damaging ball, sends the same launch
            // to others as a visual-only ball, removes the held orb and arms the strike.
            float charge = Mathf.Clamp01(_chargeLevel);
            float chargeRaw = Cfg(LNE_TieflingInfernalConfig.FireballChargeCost, 8f);
            float chargeCost = chargeRaw * charge;
            // Worked example: charge 1 and the default charge cost of 8, but only 4 affordable.
            // Charge becomes 1 × 4 / 8 = 0.5 and the cost 4, so the ball flies at half charge.
            if (chargeCost > 0.01f && !CanPay(player, chargeCost))
            {
                // Si al soltar no alcanza el Eitr ni las brasas, la carga se
                // reduce a lo que se puede pagar: la bola nunca se pierde.
                charge *= Mathf.Clamp01(AffordableRaw(player) / Mathf.Max(0.01f, chargeCost));
                chargeCost = chargeRaw * charge;
            }
            // The charge cost is paid before embers are taken for the bonus, so embers spent
            // covering missing Eitr are no longer there to empower the ball.
            Pay(player, chargeCost);
            float consumed = TakeEmbers(FireballEmberCap);
            FireballStats stats = Stats(player, tier, charge, consumed);
            Vector3 look = player.GetLookDir();
            // A near-zero look direction falls back to the body's facing.
            if (look.sqrMagnitude < 0.001f) look = player.transform.forward;
            look.Normalize();
            // La bola sale desde la esfera cargada en la mano, si existe.
            Vector3 origin = player.transform.position + Vector3.up * 1.45f + look * 0.7f;
            ChargeVisual visual;
            if (Visuals.TryGetValue(player, out visual) && visual != null && visual.Orb != null) origin = visual.Orb.transform.position;
            // Un paso al frente para que no nazca dentro de la mano.
            origin += look * 0.3f;
            Vector3 velocity = look * stats.Speed;
            // The cooldown, 4 s by default, starts the moment the ball fires.
            _fireballReadyAt = Time.time + Cfg(LNE_TieflingInfernalConfig.FireballCooldown, 4f);
            // The final true marks this as the local, damaging copy; Receive spawns remote copies
            // with false.
            LNE_TieflingFireball.Spawn(player, origin, velocity, stats, true);
            // Wire format: F;origin xyz;velocity xyz;diameter;charge, with each float written to
            // at most three decimals.
            Send(player, "F;" + V(origin) + ";" + V(velocity) + ";" + F(stats.Diameter) + ";" + F(charge));
            // The held orb is removed once the ball exists, so the two never show together.
            if (visual != null) DestroyOrb(visual);
            // El Golpe Infernal solo se arma al lanzar la bola.
            if (tier >= StrikeUnlock) PrimeStrike(player);
            // The percent shown is charge × 100; a tap shows no percent.
            int percent = Mathf.RoundToInt(charge * EmberMax);
            string message = T("Bola de Fuego Viviente", "Living Fireball");
            if (percent > 0) message += " " + percent + "%";
            if (consumed >= 1f) message += " · +" + Mathf.RoundToInt(consumed) + T(" brasas", " embers");
            player.Message(MessageHud.MessageType.TopLeft, message);
        }

        // Sobrecarga: estalla en tu propia mano y se pierde el hechizo.
        private static void Overload(Player player)
        {
            // Bursts at the orb, or just ahead of the chest when there is no orb. It uses
            // full-charge stats with no embers and 10% more radius, facing backward, then hurts
            // the caster and doubles the cooldown. The blast goes through the normal Explode, so
            // its hits and Conflagration still grant embers.
            Vector3 origin = player.GetCenterPoint() + player.transform.forward * 0.4f;
            ChargeVisual visual;
            if (Visuals.TryGetValue(player, out visual) && visual != null && visual.Orb != null) origin = visual.Orb.transform.position;
            StopVisual(player);
            _phase = Phase.None;
            // Example: the default 4 s cooldown becomes 8 s.
            _fireballReadyAt = Time.time + Cfg(LNE_TieflingInfernalConfig.FireballCooldown, 4f) * 2f;
            Send(player, "C;3");

            FireballStats stats = Stats(player, _chargeTier, 1f, 0f);
            stats.Radius *= 1.1f;
            Explode(player, origin, -player.transform.forward, stats, null, true);
            try
            {
                HitData hit = new HitData();
                // Self damage is plain damage, with no attacker set, equal to a fraction of
                // maximum health: with the default 15%, a 200 health player loses 30.
                hit.m_damage.m_damage = player.GetMaxHealth() * Cfg(LNE_TieflingInfernalConfig.OverloadSelfDamage, 0.15f);
                hit.m_point = origin;
                hit.m_dir = -player.transform.forward;
                player.Damage(hit);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] Daño de sobrecarga: " + ex.Message);
            }
            player.Message(MessageHud.MessageType.Center, T("¡La bola de fuego viviente se descontroló y estalló en tu mano!", "The living fireball ran wild and burst in your hand!"));
        }

        // Clic derecho apaga la carga: la bola no sale, el coste base se
        // pierde y queda media recarga.
        private static void CancelCharge(Player player, bool showMessage)
        {
            // Does nothing when idle. The base cost paid on the press is kept either way. Only a
            // cancel with showMessage true, the right click, adds the half cooldown, and it never
            // shortens a longer cooldown already running.
            if (_phase == Phase.None) return;
            _phase = Phase.None;
            StopVisual(player);
            Send(player, "C;0");
            if (showMessage && player != null)
            {
                _fireballReadyAt = Mathf.Max(_fireballReadyAt, Time.time + Cfg(LNE_TieflingInfernalConfig.FireballCooldown, 4f) * 0.5f);
                player.Message(MessageHud.MessageType.TopLeft, T("Apagas la bola de fuego.", "You snuff out the fireball."));
            }
            SafeChargeBar(player);
        }

        // -- Explosión: lo compartido por todas las bolas -------------------
        // Daño de fuego que decae desde el centro hasta el borde, con línea de
        // visión (terreno/estructuras); el objetivo directo siempre recibe el
        // golpe completo.
        internal static void Explode(Player owner, Vector3 point, Vector3 direction, FireballStats stats, Character direct, bool overload)
        {
            // Shared by the local ball's impact and by overload. It plays and broadcasts the
            // blast, then damages each valid target in the radius with line of sight and linear
            // falloff. After that it links to enemies that were already burning and, from the ash
            // tier, spawns an ash field. The burning list is gathered before any damage, so
            // targets first ignited by this blast are not linked by it.
            if (owner == null) return;
            int tier = GetBossTier(owner);
            // An ash duration of 0 below the unlock tier turns off both the ash visual and the ash
            // field.
            float ashDuration = tier >= AshUnlock ? Cfg(LNE_TieflingInfernalConfig.AshDuration, 3f) : 0f;
            // The radius is clamped to 0.5..12 m for damage, visuals and the network message
            // alike.
            float radius = Mathf.Clamp(stats.Radius, 0.5f, 12f);
            try
            {
                LNE_TieflingVfx.Explosion(point, radius, ashDuration, overload);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] Efecto de explosión: " + ex.Message);
            }
            // Wire format: E;point xyz;radius;ash duration;1 for overload or 0.
            Send(owner, "E;" + V(point) + ";" + F(radius) + ";" + F(ashDuration) + ";" + (overload ? "1" : "0"));

            List<Character> burning = tier >= ConflagrationUnlock ? BurningAround(owner, point) : null;
            Vector3 dir = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            // Line-of-sight origin: 0.3 m above the blast and 0.25 m back along the incoming
            // direction, so the line test starts on the side the ball came from.
            Vector3 covered = point + Vector3.up * 0.3f - dir * 0.25f;
            int hits = 0;
            bool directHit = false;
            foreach (Character target in CharactersNear(point, radius))
            {
                if (!CanDamage(owner, target)) continue;
                bool direct_ = target == direct;
                Vector3 center = target.GetCenterPoint();
                // El impacto directo ignora obstáculos entre la detonación y
                // el objetivo.
                if (!direct_ && Blocked(covered, center)) continue;
                // Distance is measured to the target's surface, not its centre, so large creatures
                // near the edge still take more.
                float distance = Mathf.Max(0f, Vector3.Distance(point, center) - target.GetRadius());
                // Falloff drops linearly from 1 at the centre to 0.5 at the edge, and push scales
                // the same way from 10. Example: radius 2 m and a surface 1 m away give 0.75, so
                // 75% of the damage and push 7.5.
                float falloff = direct_ ? 1f : Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(distance / radius));
                ApplyFire(owner, target, stats.Damage * falloff, center, (center - point).normalized, 10f * falloff, BurnShare);
                directHit |= direct_;
                hits++;
            }
            // Si el objetivo directo no apareció en la búsqueda, se le aplica
            // el daño igualmente.
            if (direct != null && !directHit && CanDamage(owner, direct))
            {
                ApplyFire(owner, direct, stats.Damage, direct.GetCenterPoint(), dir, 10f, BurnShare);
                hits++;
            }
            if (hits > 0)
            {
                // At most four targets count toward the gain: six hits give 4 × 4 = 16 embers by
                // default. Skill gain is 0.5 + 0.25 per hit, capped at 1.5.
                GainEmbers(Mathf.Min(hits, 4) * Cfg(LNE_TieflingInfernalConfig.EmbersPerHit, 4f));
                try { owner.RaiseSkill(Skills.SkillType.ElementalMagic, 0.5f + 0.25f * Mathf.Min(hits, 4)); } catch { }
            }

            if (burning != null && burning.Count > 0)
            {
                // Each link deals the same flat amount with no distance falloff, and push 2.
                float linkDamage = Power(owner, Cfg(LNE_TieflingInfernalConfig.ConflagrationDamage, 10f));
                foreach (Character far in burning)
                {
                    if (far == null || far.IsDead() || !CanDamage(owner, far)) continue;
                    Vector3 farCenter = far.GetCenterPoint();
                    try { LNE_TieflingVfx.Chain(point, farCenter); } catch { }
                    Send(owner, "K;" + V(point) + ";" + V(farCenter));
                    ApplyFire(owner, far, linkDamage, farCenter, (farCenter - point).normalized, 2f, BurnShare);
                }
                // Links give 2 embers each, up to 6; the count comes from the list even when some
                // entries were skipped as dead or protected.
                GainEmbers(Mathf.Min(burning.Count, ConflagrationMaxTargets) * 2f);
            }

            // The ash field covers 85% of the blast radius, and its damage value is scaled by
            // Power.
            if (ashDuration > 0f) LNE_TieflingAshField.Spawn(owner, point, radius * 0.85f, ashDuration, Power(owner, Cfg(LNE_TieflingInfernalConfig.AshDamage, 4f)));
        }

        // Enemigos que ya arden alrededor de la explosión (pasiva de
        // Conflagración). El fuego puede estar rastreado por nosotros o ser el
        // estado nativo del personaje; se leen las dos cosas.
        private static List<Character> BurningAround(Player owner, Vector3 point)
        {
            // A tracked record counts when its last hit is within the last 5 s. Otherwise the
            // native burning status is read, but only for characters this client owns. The result
            // is sorted by distance to the blast and cut to the nearest 6.
            List<Character> found = new List<Character>();
            float range = Cfg(LNE_TieflingInfernalConfig.ConflagrationRadius, 12f);
            float now = Time.time;
            foreach (Character enemy in CharactersNear(point, range))
            {
                if (!CanDamage(owner, enemy)) continue;
                Ignite ignite;
                bool burning = Ignited.TryGetValue(enemy, out ignite) && ignite != null && now - ignite.At <= BurningWindow;
                if (!burning)
                {
                    try { burning = enemy.m_nview != null && enemy.m_nview.IsValid() && enemy.m_nview.IsOwner() && enemy.GetSEMan() != null && enemy.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning); }
                    catch { burning = false; }
                }
                if (burning) found.Add(enemy);
            }
            found.Sort((a, b) => (a.transform.position - point).sqrMagnitude.CompareTo((b.transform.position - point).sqrMagnitude));
            if (found.Count > ConflagrationMaxTargets) found.RemoveRange(ConflagrationMaxTargets, found.Count - ConflagrationMaxTargets);
            return found;
        }

        internal static List<Character> CharactersNear(Vector3 point, float radius)
        {
            // Linear scan of all characters, skipping null and dead ones. A character counts when
            // its centre lies within the radius plus its own radius, compared squared to avoid a
            // square root. Players and the caster are included; callers filter with CanDamage.
            List<Character> found = new List<Character>();
            List<Character> source = Character.GetAllCharacters();
            if (source == null) return found;
            foreach (Character character in source)
            {
                if (character == null || character.IsDead()) continue;
                float reach = radius + character.GetRadius();
                if ((character.GetCenterPoint() - point).sqrMagnitude <= reach * reach) found.Add(character);
            }
            return found;
        }

        /// <summary>
        /// Layer mask resolved on first use; 0 means not yet resolved.
        /// </summary>
        private static int _coverMask;
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            if (_coverMask == 0) _coverMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            // Any hit on terrain, static solids or build pieces between the two points blocks;
            // triggers are ignored, and a physics exception counts as not blocked.
            try { return Physics.Linecast(from, to, _coverMask, QueryTriggerInteraction.Ignore); }
            catch { return false; }
        }

        // Reparte el daño entre fuego y golpe contundente, como Magia
        // elemental del lanzador.
        internal static void ApplyFire(Player owner, Character target, float total, Vector3 point, Vector3 direction, float push, float burnShare)
        {
            // Checks CanDamage again, so callers may pass unfiltered targets. Example: a total of
            // 30 with burn share 0.55 becomes 16.5 fire and 13.5 blunt. The hit names the owner as
            // attacker, carries their Elemental Magic level, can be dodged or blocked, and marks
            // the target as ignited for embers and Conflagration.
            if (owner == null || target == null || total <= 0f || !CanDamage(owner, target)) return;
            HitData hit = new HitData();
            hit.m_point = point;
            // A zero direction becomes up, so the hit always has a direction.
            hit.m_dir = direction.sqrMagnitude > 0.001f ? direction : Vector3.up;
            hit.m_pushForce = push;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_damage.m_fire = total * burnShare;
            hit.m_damage.m_blunt = total * (1f - burnShare);
            try { hit.m_skillLevel = owner.GetSkillLevel(Skills.SkillType.ElementalMagic); } catch { hit.m_skillLevel = 0f; }
            hit.SetAttacker(owner);
            Route(target, hit);
            MarkIgnited(target);
        }

        private static void Route(Character target, HitData hit)
        {
            // Damage to a remote player is sent as an RPC to the client that owns that player.
            // Anything else, including creatures and the local player, is damaged directly here.
            // An owner id of 0 or an exception falls back to direct damage.
            Player player = target as Player;
            if (player != null && player != Player.m_localPlayer && player.m_nview != null && player.m_nview.IsValid())
            {
                try
                {
                    long owner = player.GetOwner();
                    if (owner != 0)
                    {
                        player.m_nview.InvokeRPC(owner, "RPC_Damage", hit);
                        return;
                    }
                }
                catch { }
            }
            target.Damage(hit);
        }

        internal static bool CanDamage(Player attacker, Character target)
        {
            // Excludes self, dead and tamed characters. Another player is a valid target only when
            // both sides have PvP enabled, and an exception while reading that counts as no.
            if (attacker == null || target == null || target == attacker || target.IsDead()) return false;
            if (IsTamedSafe(target)) return false;
            Player other = target as Player;
            if (other == null) return true;
            try { return attacker.IsPVPEnabled() && other.IsPVPEnabled(); }
            catch { return false; }
        }

        private static bool IsTamedSafe(Character character)
        {
            try { return character != null && character.IsTamed(); }
            catch { return false; }
        }

        // -- Golpe Infernal: lanzar la bola arma el siguiente golpe ---------
        private static void PrimeStrike(Player player)
        {
            // Arms the strike, or re-arms it, for the configured window (10 s by default) from
            // now. Re-arming extends the window and keeps the existing glow. G;1 lets others show
            // hand fire.
            _strikeUntil = Time.time + Cfg(LNE_TieflingInfernalConfig.StrikeWindow, 10f);
            if (_strikeGlow == null)
            {
                try { _strikeGlow = LNE_TieflingVfx.HandFire(RightHand(player)); }
                catch { _strikeGlow = null; }
            }
            Send(player, "G;1");
        }

        private static void ClearStrike(Player player, bool broadcast)
        {
            // Disarms the strike; the glow fades over 0.8 s. With broadcast true, G;0 makes other
            // clients drop their glow.
            _strikeUntil = 0f;
            if (_strikeGlow != null) LNE_GlyphVfx.SoftRelease(_strikeGlow, 0.8f);
            _strikeGlow = null;
            if (broadcast) Send(player, "G;0");
        }

        private static bool IsMeleeSkill(Skills.SkillType skill)
        {
            // Skills that count as melee for Infernal Strike; hits with any other skill never
            // trigger it.
            return skill == Skills.SkillType.Swords || skill == Skills.SkillType.Knives || skill == Skills.SkillType.Clubs
                || skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Axes
                || skill == Skills.SkillType.Unarmed;
        }

        // -- Humo del Abismo (H) --------------------------------------------
        private static void TryCastSmoke(Player player)
        {
            // Checks the unlock tier, the cooldown and then the cost, in that order. It then pays,
            // takes up to 30 embers and scales radius and duration by 1% per ember. Example at
            // tier 2 with 30 embers: radius 3 × 1.3 = 3.9 m and duration 8 × 1.3 = 10.4 s. Slow,
            // clamped to 0..0.9, starts at the slow tier and burn damage at the burn tier; both
            // are 0 before.
            int tier = GetBossTier(player);
            if (tier < SmokeUnlock)
            {
                player.Message(MessageHud.MessageType.Center, T("El Humo del Abismo despierta al derrotar a El Sabio.", "Abyssal Smoke awakens after defeating The Elder."));
                return;
            }
            if (Time.time < _smokeReadyAt)
            {
                player.Message(MessageHud.MessageType.Center, T("Humo del Abismo en recarga: ", "Abyssal Smoke cooldown: ") + Mathf.CeilToInt(_smokeReadyAt - Time.time) + " s.");
                return;
            }
            float raw = Cfg(LNE_TieflingInfernalConfig.SmokeCost, 14f);
            if (!CanPay(player, raw))
            {
                ShowNoResource(player, raw);
                return;
            }
            Pay(player, raw);
            float consumed = TakeEmbers(SmokeEmberCap);
            float radius = Curve(LNE_TieflingInfernalConfig.SmokeRadius, DefSmokeRadius, tier) * (1f + 0.01f * consumed);
            float duration = Curve(LNE_TieflingInfernalConfig.SmokeDuration, DefSmokeDuration, tier) * (1f + 0.01f * consumed);
            float slow = tier >= SmokeSlowUnlock ? Mathf.Clamp(Cfg(LNE_TieflingInfernalConfig.SmokeSlow, 0.3f), 0f, 0.9f) : 0f;
            float burn = tier >= SmokeBurnUnlock ? Power(player, Cfg(LNE_TieflingInfernalConfig.SmokeBurnDamage, 3f)) : 0f;
            Vector3 point = SmokePoint(player);
            // true marks the caster's own cloud; the S message recreates it on other clients with
            // false.
            LNE_TieflingSmokeCloud.Create(player, point, radius, duration, slow, burn, true);
            Send(player, "S;" + V(point) + ";" + F(radius) + ";" + F(duration) + ";" + F(slow) + ";" + F(burn));
            // The cooldown, 22 s by default, starts after the cloud is placed.
            _smokeReadyAt = Time.time + Cfg(LNE_TieflingInfernalConfig.SmokeCooldown, 22f);
            PlayCastGesture(player);
            string message = T("Humo del Abismo", "Abyssal Smoke");
            if (consumed >= 1f) message += " · +" + Mathf.RoundToInt(consumed) + T(" brasas", " embers");
            player.Message(MessageHud.MessageType.TopLeft, message);
        }

        // Donde se mira, hasta 14 m de distancia; si no, 5 m por delante.
        private static Vector3 SmokePoint(Player player)
        {
            // The ray starts at the camera, or at the eyes without one, and reaches up to 40 m,
            // but a hit counts only within 14 m of the player. Otherwise, or on any exception, the
            // point is 5 m ahead along the flat facing. Either point is snapped through
            // LNE_RaceVfxKit.GroundPoint.
            if (_aimMask == 0) _aimMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            Vector3 forward = player.transform.forward;
            // The vertical part is removed so looking up or down does not move the fallback point.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 point = player.transform.position + forward * 5f;
            try
            {
                GameCamera camera = GameCamera.instance;
                Vector3 origin = camera != null ? camera.transform.position : player.GetEyePoint();
                Vector3 dir = camera != null ? camera.transform.forward : player.GetLookDir();
                RaycastHit hit;
                if (Physics.Raycast(origin, dir, out hit, FireballEmberCap, _aimMask, QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(hit.point, player.transform.position) <= 14f)
                {
                    return LNE_RaceVfxKit.GroundPoint(hit.point);
                }
            }
            catch { }
            return LNE_RaceVfxKit.GroundPoint(point);
        }

        private static int _aimMask;

        /// <summary>
        /// Clip names tried in order by FindClip; the first one found is used both for the release
        /// layer and for the smoke gesture.
        /// </summary>
        private static readonly string[] ReleaseClipNames = { "LNE_Tiefling_FireRelease", "LNE_HighElf_ArcaneRelease", "HumanM@MagicAttackDirect1H01_L", "HumanM_MagicAttackDirect1H01_L" };

        // Gesto del conjuro: la misma animación del lanzamiento de la bola.
        private static void PlayCastGesture(Player player)
        {
            // Any failure is ignored: the smoke still casts without the gesture.
            try
            {
                AnimationClip clip = LNE_RaceOneShotAnimation.FindClip(ReleaseClipNames);
                if (clip != null) LNE_RaceOneShotAnimation.Play(player, clip, true, 1.1f, 0.1f, 0.25f, true);
            }
            catch { }
        }

        private static float EitrFactor(Player player)
        {
            // Multiplies (1 + eitrCostModifier) over each ObleToSE_Stats effect. Example:
            // modifiers -0.2 and +0.1 give 0.8 × 1.1 = 0.88. The result never drops below 0.05,
            // and an exception keeps the product gathered so far.
            float factor = 1f;
            try
            {
                foreach (StatusEffect status in player.GetSEMan().GetStatusEffects())
                {
                    ObleToSE_Stats race = status as ObleToSE_Stats;
                    if (race == null || race.eitrCostModifier == 0f) continue;
                    factor *= 1f + race.eitrCostModifier;
                }
            }
            catch { }
            return Mathf.Max(ReleaseFireTimeNoClip, factor);
        }

        // Lo que el Eitr propio no cubre lo pagan las brasas.
        private static float EmbersPerEitr => Mathf.Max(0.1f, Cfg(LNE_TieflingInfernalConfig.EmbersPerEitr, 2f));

        private static bool CanPay(Player player, float raw)
        {
            // Worked example: raw cost 10, factor 1 and 6 Eitr leave a deficit of 4, which needs 4
            // × 2 = 8 embers. The 0.001 margin absorbs float rounding.
            if (player == null) return false;
            float total = Mathf.Max(0f, raw) * EitrFactor(player);
            float deficit = Mathf.Max(0f, total - Mathf.Max(0f, player.GetEitr()));
            return deficit * EmbersPerEitr <= _embers + 0.001f;
        }

        // Coste base que alcanza con lo que queda en el personaje: Eitr
        // propio más brasas.
        private static float AffordableRaw(Player player)
        {
            // Inverse of CanPay: own Eitr plus embers converted to Eitr, divided by the cost
            // factor. Example: 6 Eitr, 8 embers and factor 1 give 6 + 4 = 10.
            float buffer = Mathf.Max(0f, player.GetEitr()) + _embers / EmbersPerEitr;
            return buffer / EitrFactor(player);
        }

        private static void Pay(Player player, float raw)
        {
            // Eitr is spent first and the rest in embers. Example: raw cost 10, factor 1.2 and 6
            // Eitr give a total of 12; UseEitr receives 6 / 1.2 = 5, and the remaining 6 cost 12
            // embers. Embers never fall below 0, so the payment is complete only when CanPay
            // passed beforehand.
            if (player == null || raw <= 0f) return;
            float factor = EitrFactor(player);
            float total = raw * factor;
            float spent = Mathf.Min(Mathf.Max(0f, player.GetEitr()), total);
            if (spent > 0.001f) player.UseEitr(spent / factor);
            float deficit = total - spent;
            if (deficit > 0.001f) _embers = Mathf.Max(0f, _embers - deficit * EmbersPerEitr);
        }

        private static void ShowNoResource(Player player, float raw)
        {
            // Shows the total after the cost factor, rounded up.
            float total = raw * EitrFactor(player);
            player.Message(MessageHud.MessageType.Center, T("Te falta Eitr (necesitas ~", "Not enough Eitr (you need ~") + Mathf.CeilToInt(total) + T("). Las Brasas del Legado pueden pagar lo que falte.", "). Legacy Embers can pay the rest."));
        }

        // -- Brasas del Legado ----------------------------------------------
        private static void GainEmbers(float amount)
        {
            // Each gain is capped at EmberMax and restarts the 10 s delay before decay; a zero or
            // negative amount changes nothing.
            if (amount <= 0f) return;
            _embers = Mathf.Min(EmberMax, _embers + amount);
            _lastEmberGain = Time.time;
        }

        private static float TakeEmbers(float cap)
        {
            // Takes min(pool, cap) and returns it as the bonus amount; unlike GainEmbers it leaves
            // the decay timer alone. Example: 25 embers with cap 40 returns 25 and leaves 0.
            float taken = Mathf.Min(_embers, Mathf.Max(0f, cap));
            _embers -= taken;
            return taken;
        }

        // Anota al enemigo como ardiendo, para las brasas y la Conflagración.
        private static void MarkIgnited(Character target)
        {
            // Creates or refreshes the record. The hit time restarts both the 5 s burning window
            // and the 6 s memory, and the stored health ratio feeds the destroyed-target test.
            // Health is divided by at least 1.
            if (target == null || target is Player) return;
            Ignite record;
            if (!Ignited.TryGetValue(target, out record) || record == null)
            {
                record = new Ignite();
                Ignited[target] = record;
            }
            record.At = Time.time;
            try { record.HealthRatio = Mathf.Clamp01(target.GetHealth() / Mathf.Max(1f, target.GetMaxHealth())); }
            catch { }
        }

        /// <summary>
        /// Per-enemy ignite record: last fire hit time and health fraction, which starts at full
        /// when health cannot be read.
        /// </summary>
        private sealed class Ignite
        {
            internal float At;
            internal float HealthRatio = 1f;
        }

        private static void UpdateEmbers(Player player)
        {
            // Three parts run here: a 0.5 s sweep that counts burning kills and forgets stale
            // records, a 1 s trickle from nearby burning enemies, and, each frame, either passive
            // regeneration or decay.
            float now = Time.time;
            if (now >= _nextSweep)
            {
                _nextSweep = now + 0.5f;
                IgnitedRemove.Clear();
                int perished = 0;
                foreach (KeyValuePair<Character, Ignite> pair in Ignited)
                {
                    Character enemy = pair.Key;
                    Ignite record = pair.Value;
                    if (enemy == null)
                    {
                        // Destruido: cuenta como muerte si ardía y estaba
                        // casi sin vida.
                        if (record != null && record.HealthRatio <= 0.45f && now - record.At <= IgniteMemory) perished++;
                        IgnitedRemove.Add(enemy);
                        continue;
                    }
                    float health = 1f;
                    try { health = enemy.GetHealth(); }
                    catch { }
                    // Death is checked before staleness, so a dead enemy counts as a burning kill
                    // as long as its record has not been swept yet.
                    if (enemy.IsDead() || health <= 0f)
                    {
                        perished++;
                        IgnitedRemove.Add(enemy);
                        continue;
                    }
                    if (record == null || now - record.At > IgniteMemory)
                    {
                        IgnitedRemove.Add(enemy);
                        continue;
                    }
                    // The health ratio is refreshed for the destroyed-target test.
                    record.HealthRatio = Mathf.Clamp01(health / Mathf.Max(1f, enemy.GetMaxHealth()));
                }
                foreach (Character removed in IgnitedRemove) Ignited.Remove(removed);
                // 8 embers per kill by default.
                if (perished > 0) GainEmbers(perished * Cfg(LNE_TieflingInfernalConfig.EmbersPerKill, 8f));
            }
            if (now >= _nextBurnGain)
            {
                _nextBurnGain = now + 1f;
                int burning = 0;
                Vector3 here = player.transform.position;
                foreach (KeyValuePair<Character, Ignite> pair in Ignited)
                {
                    // 400 is 20 m squared: only tracked enemies within 20 m that were hit in the
                    // last 5 s count, for at most 4 embers per second.
                    if (pair.Key != null && pair.Value != null && now - pair.Value.At <= BurningWindow && (pair.Key.transform.position - here).sqrMagnitude <= 400f) burning++;
                }
                if (burning > 0) GainEmbers(Mathf.Min(4, burning));
            }
            // Regeneration and decay exclude each other. While a source is present the pool never
            // decays, and otherwise decay (4 per second by default) begins only 10 s after the
            // last gain.
            float regen = PassiveEmberRegen(player);
            if (regen > 0f) _embers = Mathf.Min(EmberMax, _embers + regen * Time.deltaTime);
            else if (_embers > 0f && now - _lastEmberGain > 10f) _embers = Mathf.Max(0f, _embers - Cfg(LNE_TieflingInfernalConfig.EmbersDecay, 4f) * Time.deltaTime);
        }

        // Carga pasiva: en Ashlands a cualquier hora; fuera de ellas, de día,
        // con cielo despejado, sin lluvia y sin techo. La fuente se comprueba
        // una vez por segundo.
        private static float PassiveEmberRegen(Player player)
        {
            if (Time.time >= _nextSourceCheck)
            {
                _nextSourceCheck = Time.time + 1f;
                _emberSource = FindEmberSource(player);
            }
            switch (_emberSource)
            {
                // Negative configured rates count as 0.
                case EmberSource.Ashlands: return Mathf.Max(0f, Cfg(LNE_TieflingInfernalConfig.EmbersAshlandsRegen, 2f));
                case EmberSource.Sun: return Mathf.Max(0f, Cfg(LNE_TieflingInfernalConfig.EmbersSunRegen, 0.75f));
                default: return 0f;
            }
        }

        private enum EmberSource { None, Sun, Ashlands }
        private static EmberSource _emberSource;
        private static float _nextSourceCheck;

        private static EmberSource FindEmberSource(Player player)
        {
            try
            {
                // Outside Ashlands the sun source needs day, no wetness, no shelter, an
                // environment not flagged as always dark, and an environment name containing
                // "clear"; any exception means no source.
                if (player.GetCurrentBiome() == Heightmap.Biome.AshLands) return EmberSource.Ashlands;
                if (EnvMan.instance == null || !EnvMan.IsDay() || EnvMan.IsWet() || player.InShelter()) return EmberSource.None;
                EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
                if (env != null && !env.m_alwaysDark && env.m_name != null && env.m_name.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0) return EmberSource.Sun;
            }
            catch { }
            return EmberSource.None;
        }

        // Humo encendido con gente a sus pies: recupera una pequeña cuota,
        // llamada desde LNE_TieflingSmokeCloud.
        internal static void SmokeBurned(int targets)
        {
            // At most 3 embers per call, however many targets burn.
            if (targets > 0) GainEmbers(Mathf.Min(3, targets));
        }

        // Comando de administración: relleno de brasas para pruebas.
        internal static bool TryFillEmbersForAdmin(Player player, float amount, out float value)
        {
            // Works only for a tiefling. A negative amount fills the pool to 100, and any amount
            // is clamped to 0..100. The gain time is stamped so decay does not start at once.
            value = 0f;
            if (player == null || !IsTiefling(player)) return false;
            _embers = Mathf.Clamp(amount < 0f ? EmberMax : amount, 0f, EmberMax);
            _lastEmberGain = Time.time;
            value = _embers;
            return true;
        }

        /// <summary>
        /// Right hand bone, with "RightHand" as the fallback name passed to FindBone.
        /// </summary>
        private static Transform RightHand(Player player) => player != null ? LNE_RaceVfxKit.FindBone(player.transform, HumanBodyBones.RightHand, "RightHand") : null;

        // -- VFX y red ------------------------------------------------------
        private static readonly Dictionary<Player, ChargeVisual> Visuals = new Dictionary<Player, ChargeVisual>();

        /// <summary>
        /// Everything one player's charge needs: timing, hand bones, the orb and its fear area, and
        /// the PlayableGraph together with the animator settings to restore.
        /// </summary>
        private sealed class ChargeVisual
        {
            internal int Tier;
            internal float Start;
            internal float ReleaseStart;
            /// <summary>
            /// Length of the release gesture; 0.25 s when no release clip plays.
            /// </summary>
            internal float ReleaseLength = 0.25f;
            internal float Charge;
            internal Transform Hand;
            internal Transform Palm;
            internal GameObject Orb;
            internal LNE_TieflingOrbFx OrbFx;
            /// <summary>
            /// FearReach is the distance TickWorld tests, kept at the collider radius plus 3 m.
            /// </summary>
            internal GameObject Fear;
            internal SphereCollider FearCollider;
            internal float FearReach;
            internal bool Releasing;
            internal PlayableGraph Graph;
            internal bool HasGraph;
            internal bool HasRelease;
            internal AnimatorControllerPlayable BaseController;
            internal AnimationLayerMixerPlayable Mixer;
            internal AnimationClipPlayable LoadPlayable;
            internal AnimationClipPlayable ReleasePlayable;
            internal Animator Animator;
            internal AnimatorControllerParameter[] Parameters;
            /// <summary>
            /// Animator culling mode and speed from before the graph, restored by DisposeVisual.
            /// </summary>
            internal AnimatorCullingMode OriginalCulling;
            internal float OriginalSpeed;
        }

        private static void StartVisual(Player player, int tier)
        {
            // Starts clean by stopping any previous visual for this player. The orb and the fear
            // area are each built under their own try, so a failure in one leaves the other; the
            // animation graph is attempted last.
            StopVisual(player);
            ChargeVisual visual = new ChargeVisual { Start = Time.time, Tier = Mathf.Clamp(tier, 0, 8), Hand = LNE_RaceVfxKit.FindBone(player.transform, HumanBodyBones.LeftHand, "LeftHand"), Palm = LNE_RaceVfxKit.FindBone(player.transform, HumanBodyBones.LeftMiddleProximal, "LeftHandMiddle1") };
            Visuals[player] = visual;
            try
            {
                visual.Orb = LNE_TieflingVfx.Orb(out visual.OrbFx);
                // Initial position and scale match what UpdateVisual computes at zero charge.
                visual.Orb.transform.position = OrbPosition(player, visual, 0.16f);
                visual.Orb.transform.localScale = Vector3.one * 0.16f;
            }
            catch (Exception ex) { Debug.LogWarning("[LNE Tiefling] Bola de fuego: " + ex.Message); }
            try
            {
                CreateFearArea(visual);
            }
            catch (Exception ex) { Debug.LogWarning("[LNE Tiefling] Aura de miedo: " + ex.Message); }
            StartGraph(player, visual);
        }

        // Aura de miedo: un EffectArea de fuego sigue a la bola mientras se
        // sostiene; TickWorld asusta a los monstruos dentro de FearReach.
        private static void CreateFearArea(ChargeVisual visual)
        {
            // The object stays inactive while its collider and EffectArea are set up, then is
            // switched on. It goes on the character_trigger layer when that layer exists. It
            // starts at radius 0.5 with reach 3.5, and UpdateVisual grows both with charge.
            GameObject area = new GameObject("LNE_TieflingFearAura");
            area.SetActive(false);
            int characterTrigger = LayerMask.NameToLayer("character_trigger");
            if (characterTrigger >= 0) area.layer = characterTrigger;
            if (visual.Orb != null) area.transform.position = visual.Orb.transform.position;
            SphereCollider collider = area.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = 0.5f;
            EffectArea effect = area.AddComponent<EffectArea>();
            effect.m_type = EffectArea.Type.Fire;
            area.SetActive(true);
            visual.Fear = area;
            visual.FearCollider = collider;
            visual.FearReach = 3.5f;
        }

        // Posición de la bola: entre la muñeca y el dedo medio, un poco al
        // frente y arriba; sin huesos de la mano, delante del pecho.
        private static Vector3 OrbPosition(Player player, ChargeVisual visual, float size)
        {
            // Example: at size 0.16 the orb is lifted 0.032 m and pushed 0.04 m forward from a
            // point 60% of the way from wrist to middle finger; without the finger bone, the wrist
            // plus 6 cm forward is the base.
            Vector3 forward = player.transform.forward;
            if (visual.Hand != null)
            {
                Vector3 root = visual.Palm != null ? Vector3.Lerp(visual.Hand.position, visual.Palm.position, 0.6f) : visual.Hand.position + forward * 0.06f;
                return root + forward * (size * 0.25f) + Vector3.up * (size * 0.2f);
            }
            return player.transform.position + Vector3.up * 1.35f + forward * 0.45f;
        }

        private static void BeginReleaseVisual(Player player, float charge)
        {
            ChargeVisual visual;
            // Does nothing when the player has no visual. Otherwise it marks the release with the
            // frozen charge, restarts the release clip from 0 at normal speed when one exists, and
            // treats the gesture as 0.25 s long without one.
            if (!Visuals.TryGetValue(player, out visual) || visual == null) return;
            visual.Releasing = true;
            visual.ReleaseStart = Time.time;
            visual.Charge = Mathf.Clamp01(charge);
            if (visual.HasGraph && visual.HasRelease && visual.ReleasePlayable.IsValid())
            {
                visual.ReleasePlayable.SetTime(0.0);
                visual.ReleasePlayable.SetSpeed(1.0);
            }
            if (!visual.HasGraph || !visual.HasRelease) visual.ReleaseLength = 0.25f;
        }

        private static bool HasReleaseClip(Player player)
        {
            ChargeVisual visual;
            // The release timing in UpdateLocal depends on this, so without a working graph the
            // ball fires after 0.05 s.
            return Visuals.TryGetValue(player, out visual) && visual != null && visual.HasGraph && visual.HasRelease;
        }

        private static float ReleaseLength(Player player)
        {
            ChargeVisual visual;
            // 0.25 s when the player has no visual.
            return Visuals.TryGetValue(player, out visual) && visual != null ? visual.ReleaseLength : 0.25f;
        }

        // La bola sigue a la mano cada fotograma mientras se sostiene: crece
        // con la carga y tiembla cerca de la sobrecarga.
        private static void UpdateVisual(Player player, ChargeVisual visual)
        {
            // A dead player's visual is stopped; a released visual stops 0.1 s after its release
            // length.
            if (player.IsDead())
            {
                StopVisual(player);
                return;
            }
            float now = Time.time;
            // Layer weights are updated before the end-of-release test, so the last frame still
            // applies them.
            UpdateGraph(visual, now);
            if (visual.Releasing && now - visual.ReleaseStart >= visual.ReleaseLength + 0.1f)
            {
                StopVisual(player);
                return;
            }
            if (visual.Orb == null) return;
            // While releasing, held time is frozen at the release moment, so size and shaking stop
            // changing.
            float held = (visual.Releasing ? visual.ReleaseStart : now) - visual.Start;
            float charge = visual.Releasing ? visual.Charge : ChargeAt(held, visual.Tier);
            float overload = OverloadTime(visual.Tier);
            // Shaking ramps from 0 to 1 over the last 2.2 s before overload, but never starts
            // before full charge. Example at tier 0 with a 2.4 s charge and a 5 s overload: it
            // starts at 2.8 s and reaches 0.5 at 3.9 s.
            float nearEnd = Mathf.Max(ChargeTime(visual.Tier), overload - 2.2f);
            float jitter = Mathf.Clamp01((held - nearEnd) / Mathf.Max(0.1f, overload - nearEnd));
            // A ±7% pulse whose rate rises from 6 to 32 radians per second with shaking, plus
            // random size noise up to ±10% and position noise up to 2 cm.
            float wobble = 1f + 0.07f * Mathf.Sin(now * (6f + 26f * jitter));
            if (jitter > 0f) wobble += UnityEngine.Random.Range(-0.1f, 0.1f) * jitter;
            // Orb size runs from 0.16 at no charge to 0.46 at full charge.
            float size = Mathf.Lerp(0.16f, 0.46f, charge) * wobble;
            Vector3 position = OrbPosition(player, visual, size);
            if (jitter > 0f) position += UnityEngine.Random.insideUnitSphere * 0.02f * jitter;
            visual.Orb.transform.position = position;
            visual.Orb.transform.localScale = Vector3.one * size;
            visual.OrbFx?.Paint(charge, jitter);
            if (visual.Fear != null)
            {
                visual.Fear.transform.position = position;
                // The collider radius grows from 0.5 to FearRadius - 3, never below 0.5, and reach
                // adds 3 m. At full charge the reach therefore equals FearRadius: 5 m by default
                // and 7 m from tier 5.
                float fear = Mathf.Lerp(0.5f, Mathf.Max(0.5f, FearRadius(visual.Tier) - 3f), charge);
                if (visual.FearCollider != null) visual.FearCollider.radius = fear;
                visual.FearReach = fear + 3f;
            }
        }

        private static void DestroyOrb(ChargeVisual visual)
        {
            // The orb is detached and handed to OrbFx.Vanish rather than destroyed here. The fear
            // area is destroyed at once, which stops TickWorld from refreshing fear for this
            // player.
            if (visual.Orb != null)
            {
                visual.Orb.transform.SetParent(null, true);
                visual.OrbFx?.Vanish();
            }
            visual.Orb = null;
            visual.OrbFx = null;
            if (visual.Fear != null) UnityEngine.Object.Destroy(visual.Fear);
            visual.Fear = null;
            visual.FearCollider = null;
        }

        private static void StopVisual(Player player)
        {
            ChargeVisual visual;
            // The entry is removed before disposal, so a failure while disposing cannot leave a
            // stale entry.
            if (player == null || !Visuals.TryGetValue(player, out visual)) return;
            Visuals.Remove(player);
            if (visual != null) DisposeVisual(visual);
        }

        private static void DisposeVisual(ChargeVisual visual)
        {
            // The graph is destroyed before the animator's culling mode and speed are restored;
            // without a graph only the orb and fear area are cleaned up.
            DestroyOrb(visual);
            if (!visual.HasGraph) return;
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

        // Animación de carga por PlayableGraph: una capa de brazos sobre el
        // controlador original del Animator.
        private static readonly string[] ChargeClipNames = { "LNE_Tiefling_FireCharge", "LNE_HighElf_ArcaneCharge", "HumanM@MagicAttackDirect1H01_L - Load", "HumanM_MagicAttackDirect1H01_L - Load" };

        private static void StartGraph(Player player, ChargeVisual visual)
        {
            // Needs a charge clip and a humanoid animator with a controller; otherwise the orb
            // shows without arm animation. Any one-shot animation is stopped first. The animator's
            // own controller becomes input 0 of a layer mixer, the charge clip input 1, and the
            // release clip, paused at time 0, input 2, with both clip layers limited to the upper
            // body.
            AnimationClip charge = LNE_RaceOneShotAnimation.FindClip(ChargeClipNames);
            if (charge == null) return;
            AnimationClip release = LNE_RaceOneShotAnimation.FindClip(ReleaseClipNames);
            Animator animator = LNE_RaceOneShotAnimation.FindAnimator(player);
            if (animator == null || animator.runtimeAnimatorController == null || !animator.isHuman) return;
            LNE_RaceOneShotAnimation.Stop(player);
            try
            {
                visual.Animator = animator;
                visual.OriginalCulling = animator.cullingMode;
                visual.OriginalSpeed = animator.speed;
                visual.Parameters = animator.parameters;
                // The current state of each layer is recorded before the graph takes over, so the
                // body can resume where it was.
                AnimatorStateInfo[] previousStates = new AnimatorStateInfo[Mathf.Max(0, animator.layerCount)];
                for (int layer = 0; layer < previousStates.Length; layer++)
                {
                    try { previousStates[layer] = animator.GetCurrentAnimatorStateInfo(layer); } catch { }
                }
                animator.speed = 1f;
                // AlwaysAnimate and speed 1 keep the graph running when the character is
                // off-screen or the animator was slowed; DisposeVisual puts the originals back.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                PlayableGraph graph = PlayableGraph.Create("LNE_TieflingFireCharge_" + player.GetInstanceID());
                // Driven by game time, so anything that stops game time also holds the gesture.
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                AnimatorControllerPlayable baseController = AnimatorControllerPlayable.Create(graph, animator.runtimeAnimatorController);
                AnimationClipPlayable loadClip = AnimationClipPlayable.Create(graph, charge);
                loadClip.SetApplyFootIK(false);
                loadClip.SetTime(0.0);
                bool hasRelease = release != null;
                AnimationClipPlayable releaseClip = default(AnimationClipPlayable);
                if (hasRelease)
                {
                    releaseClip = AnimationClipPlayable.Create(graph, release);
                    releaseClip.SetApplyFootIK(false);
                    releaseClip.SetTime(0.0);
                    releaseClip.SetSpeed(0.0);
                }
                AnimationLayerMixerPlayable mixer = AnimationLayerMixerPlayable.Create(graph, hasRelease ? 3 : 2);
                graph.Connect(baseController, 0, mixer, 0);
                graph.Connect(loadClip, 0, mixer, 1);
                // The controller starts at full weight and the charge layer at 0; UpdateGraph
                // fades the charge layer in over 0.15 s.
                mixer.SetInputWeight(0, 1f);
                mixer.SetInputWeight(1, 0f);
                mixer.SetLayerAdditive(1, false);
                mixer.SetLayerMaskFromAvatarMask(1, UpperBodyMask());
                if (hasRelease)
                {
                    graph.Connect(releaseClip, 0, mixer, 2);
                    mixer.SetInputWeight(2, 0f);
                    mixer.SetLayerAdditive(2, false);
                    mixer.SetLayerMaskFromAvatarMask(2, UpperBodyMask());
                }
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "LNE_TieflingFireChargeOutput", animator);
                output.SetSourcePlayable(mixer);
                graph.Play();
                int layerCount = 0;
                try { layerCount = baseController.GetLayerCount(); } catch { }
                // Replays each recorded layer state on the new controller playable, which would
                // otherwise begin from its default state. Normalized time is wrapped into 0..1 for
                // looping states, so 2.3 becomes 0.3. Layers with no recorded state hash are
                // skipped.
                for (int layer = 0; layer < Mathf.Min(previousStates.Length, layerCount); layer++)
                {
                    if (previousStates[layer].fullPathHash == 0) continue;
                    float normalized = previousStates[layer].normalizedTime;
                    if (normalized > 1f) normalized -= Mathf.Floor(normalized);
                    try { baseController.Play(previousStates[layer].fullPathHash, layer, normalized); } catch { }
                }

                visual.Graph = graph;
                visual.HasGraph = true;
                visual.BaseController = baseController;
                visual.Mixer = mixer;
                visual.LoadPlayable = loadClip;
                visual.ReleasePlayable = releaseClip;
                visual.HasRelease = hasRelease;
                // The release length is the clip's length, at least 0.3 s; it also decides when
                // UpdateLocal leaves the release phase.
                visual.ReleaseLength = hasRelease ? Mathf.Max(0.3f, release.length) : 0.25f;
                SyncController(visual);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LNE Tiefling] No se pudo reproducir la animación de carga: " + ex.Message);
                // On failure DisposeVisual runs, which also removes the orb and the fear area.
                DisposeVisual(visual);
                visual.HasGraph = false;
            }
        }

        /// <summary>
        /// Locomotion parameters copied from the real animator into the graph's controller each
        /// frame, so legs and movement keep following the character.
        /// </summary>
        private static readonly HashSet<int> LocomotionHashes = new HashSet<int> { Animator.StringToHash("onGround"), Animator.StringToHash("inWater"), Animator.StringToHash("forward_speed"), Animator.StringToHash("sideway_speed"), Animator.StringToHash("turn_speed"), Animator.StringToHash("speed"), Animator.StringToHash("moving"), Animator.StringToHash("crouching"), Animator.StringToHash("encumbered") };

        private static void UpdateGraph(ChargeVisual visual, float now)
        {
            // Clears HasGraph if the graph was destroyed elsewhere. While charging, the charge
            // layer rises over 0.15 s. With a release clip, the charge layer crossfades to the
            // release layer over 0.1 s and both fade out over the last 0.2 s of the release.
            // Without one, the charge layer fades linearly over the release length.
            if (!visual.HasGraph) return;
            if (!visual.Graph.IsValid())
            {
                visual.HasGraph = false;
                return;
            }
            SyncController(visual);
            if (visual.Releasing && visual.HasRelease)
            {
                float since = now - visual.ReleaseStart;
                float blend = Mathf.Clamp01(since / 0.1f);
                // Example with a 1 s clip at 0.9 s: blend is 1 and fade is 0.5, so the release
                // layer weighs 0.5 and the charge layer 0.
                float fade = Mathf.Clamp01((visual.ReleaseLength - since) / 0.2f);
                visual.Mixer.SetInputWeight(1, (1f - blend) * fade);
                visual.Mixer.SetInputWeight(2, blend * fade);
            }
            else if (visual.Releasing)
            {
                float since = now - visual.ReleaseStart;
                visual.Mixer.SetInputWeight(1, Mathf.Clamp01(1f - since / Mathf.Max(ReleaseFireTimeNoClip, visual.ReleaseLength)));
            }
            else
            {
                visual.Mixer.SetInputWeight(1, Mathf.Clamp01((now - visual.Start) / 0.15f));
            }
        }

        // Copia una vez por cuadro la locomoción del estado real y deja que
        // el lanzamiento solo decida los brazos; el cuerpo no se congela.
        private static void SyncController(ChargeVisual visual)
        {
            // Only float, bool and int parameters listed in LocomotionHashes are copied; triggers
            // are not. A release playable still paused during the release is set to speed 1.
            if (visual.Animator == null || visual.Parameters == null || !visual.BaseController.IsValid()) return;
            foreach (AnimatorControllerParameter parameter in visual.Parameters)
            {
                if (parameter == null || !LocomotionHashes.Contains(parameter.nameHash)) continue;
                try
                {
                    switch (parameter.type)
                    {
                        case AnimatorControllerParameterType.Float: visual.BaseController.SetFloat(parameter.nameHash, visual.Animator.GetFloat(parameter.nameHash)); break;
                        case AnimatorControllerParameterType.Bool: visual.BaseController.SetBool(parameter.nameHash, visual.Animator.GetBool(parameter.nameHash)); break;
                        case AnimatorControllerParameterType.Int: visual.BaseController.SetInteger(parameter.nameHash, visual.Animator.GetInteger(parameter.nameHash)); break;
                    }
                }
                catch { }
            }
            if (visual.Releasing && visual.HasRelease && visual.ReleasePlayable.IsValid() && visual.ReleasePlayable.GetSpeed() < 0.5) visual.ReleasePlayable.SetSpeed(1.0);
        }

        // Capa de brazos: solo tronco, brazos y manos; el resto sigue bajo la
        // animación original.
        private static AvatarMask _upperBody;

        private static AvatarMask UpperBodyMask()
        {
            // Built once and cached. Every humanoid part is turned off, then body, both arms,
            // fingers and hand IK are turned on, each under its own try.
            if (_upperBody != null) return _upperBody;
            AvatarMask mask = new AvatarMask { name = "LNE_TieflingUpperBody" };
            for (int part = 0; part < (int)AvatarMaskBodyPart.LastBodyPart; part++)
            {
                try { mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)part, false); }
                catch { }
            }
            foreach (AvatarMaskBodyPart part in new[] { AvatarMaskBodyPart.Body, AvatarMaskBodyPart.LeftArm, AvatarMaskBodyPart.RightArm, AvatarMaskBodyPart.LeftFingers, AvatarMaskBodyPart.RightFingers, AvatarMaskBodyPart.LeftHandIK, AvatarMaskBodyPart.RightHandIK })
            {
                try { mask.SetHumanoidBodyPartActive(part, true); }
                catch { }
            }
            _upperBody = mask;
            return mask;
        }

        // -- Mundo compartido: miedo y humo ----------------------------------
        private static float _nextWorldTick;

        private static void TickWorld()
        {
            // Called from the local player's update and runs at most every 0.2 s, while any charge
            // visual, smoke cloud or frightened monster exists. With only frightened entries left,
            // the character list is skipped and the entries just expire.
            bool hasFire = Visuals.Count > 0;
            bool hasSmoke = LNE_TieflingSmokeCloud.Active.Count > 0;
            if (!hasFire && !hasSmoke && Scared.Count == 0) return;
            float now = Time.time;
            if (now < _nextWorldTick) return;
            _nextWorldTick = now + 0.2f;

            List<Character> others = hasFire | hasSmoke ? Character.GetAllCharacters() : null;
            if (others != null)
            {
                foreach (Character character in others)
                {
                    if (character == null || character is Player || character.IsDead()) continue;
                    ZNetView view = character.m_nview;
                    // Only monsters this client owns are touched, so each one is handled by one
                    // client; players, the dead, bosses and tamed creatures are skipped.
                    if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                    if (character.IsBoss() || IsTamedSafe(character)) continue;
                    Vector3 position = character.transform.position;

                    if (hasFire && InFear(position))
                    {
                        BaseAI ai = character.GetBaseAI();
                        if (ai != null)
                        {
                            // Only monsters that were not already afraid of fire are recorded, so
                            // monsters afraid by nature are never switched off later; recorded
                            // ones get their timestamp refreshed while they stay in range.
                            if (!ai.m_afraidOfFire)
                            {
                                ai.m_afraidOfFire = true;
                                Scared[ai] = now;
                            }
                            else if (Scared.ContainsKey(ai)) Scared[ai] = now;
                        }
                    }

                    // Each qualifying monster is passed to LNE_TieflingSmokeCloud.Affect whenever
                    // any cloud exists.
                    if (hasSmoke) LNE_TieflingSmokeCloud.Affect(character, position);
                }
            }

            // A recorded monster not refreshed for 0.6 s, about three ticks, has m_afraidOfFire
            // cleared again; destroyed entries are simply dropped.
            if (Scared.Count > 0)
            {
                ScaredRemove.Clear();
                foreach (KeyValuePair<BaseAI, float> entry in Scared)
                {
                    if (entry.Key == null || now - entry.Value > 0.6f) ScaredRemove.Add(entry.Key);
                }
                foreach (BaseAI ai in ScaredRemove)
                {
                    if (ai != null) ai.m_afraidOfFire = false;
                    Scared.Remove(ai);
                }
            }
        }

        private static readonly Dictionary<BaseAI, float> Scared = new Dictionary<BaseAI, float>();
        private static readonly List<BaseAI> ScaredRemove = new List<BaseAI>();

        private static bool InFear(Vector3 position)
        {
            // A monster is frightened when it is within FearReach of any player's fear area that
            // is not releasing, remote players' orbs included.
            foreach (KeyValuePair<Player, ChargeVisual> pair in Visuals)
            {
                ChargeVisual visual = pair.Value;
                if (visual == null || visual.Fear == null || visual.Releasing) continue;
                float reach = visual.FearReach;
                if ((position - visual.Fear.transform.position).sqrMagnitude <= reach * reach) return true;
            }
            return false;
        }

        private static void RestoreScared()
        {
            // Turns off every fear this code switched on; used when the local player is destroyed.
            foreach (KeyValuePair<BaseAI, float> entry in Scared)
            {
                if (entry.Key != null) entry.Key.m_afraidOfFire = false;
            }
            Scared.Clear();
        }

        // -- Relay de red ----------------------------------------------------
        // Cada jugador lleva un LNE_TieflingRelay que reparte los efectos
        // visuales a los demás clientes.
        private static void EnsureRelay(Player player)
        {
            // Adds the relay only when missing; called from both Awake and Update.
            if (player != null && player.GetComponent<LNE_TieflingRelay>() == null) player.gameObject.AddComponent<LNE_TieflingRelay>();
        }

        private static void Send(Player player, string payload)
        {
            // Without a relay the message is dropped silently.
            LNE_TieflingRelay relay = player != null ? player.GetComponent<LNE_TieflingRelay>() : null;
            relay?.Send(payload);
        }

        internal static void Receive(Player sender, string payload)
        {
            // Builds visuals from another player's message. The sender's own messages are ignored,
            // so nothing is drawn twice for the local player. Fields are split on ';' with the tag
            // first, and missing or unparsable fields read as 0.
            if (sender == null || sender == Player.m_localPlayer || string.IsNullOrEmpty(payload)) return;
            string[] parts = payload.Split(';');
            switch (parts[0])
            {
                case "C": // carga: inicio, lanzamiento o fin
                {
                    // kind 1 starts the visual, 2 releases it, and anything else, such as 0 for
                    // cancel or 3 for overload, stops it.
                    int kind = ParseInt(parts, 1);
                    if (kind == 1) StartVisual(sender, ParseInt(parts, 2));
                    else if (kind == 2)
                    {
                        // When the start was missed, the visual is created from the tier carried
                        // at index 3 before the release plays.
                        if (!Visuals.ContainsKey(sender)) StartVisual(sender, ParseInt(parts, 3));
                        BeginReleaseVisual(sender, ParseFloat(parts, 2));
                    }
                    else StopVisual(sender);
                    break;
                }
                case "F": // disparo: la bola se representa en local sin daño
                {
                    ChargeVisual visual;
                    if (Visuals.TryGetValue(sender, out visual) && visual != null) DestroyOrb(visual);
                    // The remote ball needs only its diameter, clamped to 0.1..1.5; the damage
                    // fields stay 0, and the false flag marks it as visual only.
                    FireballStats stats = new FireballStats { Diameter = Mathf.Clamp(ParseFloat(parts, 7), 0.1f, 1.5f) };
                    LNE_TieflingFireball.Spawn(sender, ParseVector(parts, 1), ParseVector(parts, 4), stats, false);
                    break;
                }
                case "E":
                    // Radius is clamped as in Explode, ash duration to 0..30, and the overload
                    // flag is read from index 6.
                    LNE_TieflingVfx.Explosion(ParseVector(parts, 1), Mathf.Clamp(ParseFloat(parts, 4), 0.5f, 12f), Mathf.Clamp(ParseFloat(parts, 5), 0f, SmokeEmberCap), ParseInt(parts, 6) == 1);
                    break;
                case "K":
                    LNE_TieflingVfx.Chain(ParseVector(parts, 1), ParseVector(parts, 4));
                    break;
                case "S":
                    // Incoming values are clamped: radius 1..15, duration 1..60, slow 0..0.9, burn
                    // at least 0.
                    LNE_TieflingSmokeCloud.Create(sender, ParseVector(parts, 1), Mathf.Clamp(ParseFloat(parts, 4), 1f, 15f), Mathf.Clamp(ParseFloat(parts, 5), 1f, 60f), Mathf.Clamp(ParseFloat(parts, 6), 0f, 0.9f), Mathf.Max(0f, ParseFloat(parts, 7)), false);
                    PlayCastGesture(sender);
                    break;
                case "G": // Golpe Infernal armado: solo visual
                    SetRemoteGlow(sender, ParseInt(parts, 1) == 1);
                    break;
                case "H":
                    // Flash at the point where another player's strike landed.
                    LNE_TieflingVfx.StrikeBurst(ParseVector(parts, 1));
                    break;
            }
        }

        /// <summary>
        /// Hand fire shown for other players' armed strikes.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> RemoteGlows = new Dictionary<Player, GameObject>();

        private static void SetRemoteGlow(Player player, bool on)
        {
            // Turning it on twice keeps the existing glow; turning it off fades the glow over 0.8
            // s and forgets the entry.
            if (player == null) return;
            GameObject effect;
            RemoteGlows.TryGetValue(player, out effect);
            if (on)
            {
                if (effect == null) RemoteGlows[player] = LNE_TieflingVfx.HandFire(RightHand(player));
                return;
            }
            if (effect != null) LNE_GlyphVfx.SoftRelease(effect, 0.8f);
            RemoteGlows.Remove(player);
        }

        // -- Parseo de red ----------------------------------------------------
        private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => F(v.x) + ";" + F(v.y) + ";" + F(v.z);
        private static int ParseInt(string[] parts, int index)
        {
            int value;
            // An index past the end or bad text gives 0.
            return index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static float ParseFloat(string[] parts, int index)
        {
            float value;
            // NaN and infinity are read as 0, so a malformed message cannot place non-finite
            // positions or sizes.
            if (index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value)) return value;
            return 0f;
        }

        private static Vector3 ParseVector(string[] parts, int index) => new Vector3(ParseFloat(parts, index), ParseFloat(parts, index + 1), ParseFloat(parts, index + 2));

        // -- HUD ---------------------------------------------------------------
        internal static readonly Color Hot = new Color(1f, 0.42f, 0.1f, 1f);
        internal static readonly Color HotCore = new Color(1f, 0.82f, 0.45f, 1f);
        internal static readonly Color Crimson = new Color(0.85f, 0.1f, 0.05f, 1f);
        internal static readonly Color WhiteHot = new Color(1f, 0.96f, 0.86f, 1f);

        private static Sprite _moltenFill;

        // Relleno de las barras de brasas y de carga: textura de brasas
        // fundidas en bandas.
        private static Sprite MoltenFill()
        {
            // Built once and kept across scenes. Brightness mixes a vertical band that peaks at
            // the middle row with sharp diagonal streaks from a sine raised to the 6th power,
            // blending from dark red to orange; the sprite uses 100 pixels per unit.
            if (_moltenFill != null) return _moltenFill;
            Texture2D texture = new Texture2D(128, 16, TextureFormat.RGBA32, false) { name = "LNE_TieflingMoltenFill" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // The band is 1 at the centre row and falls to 0 at the top and bottom edges.
                    float band = 1f - Mathf.Abs((y + 0.5f) / 16f * 2f - 1f);
                    float spirals = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(x * 0.31f + y * 0.8f), 6f);
                    pixels[y * 128 + x] = Color.Lerp(new Color(0.36f, 0.025f, 0.012f), new Color(1f, 0.72f, 0.2f), Mathf.Clamp01(band * 0.8f + spirals * 0.45f));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            _moltenFill = Sprite.Create(texture, new Rect(0f, 0f, 128f, 16f), new Vector2(0.5f, 0.5f), EmberMax);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            UnityEngine.Object.DontDestroyOnLoad(_moltenFill);
            return _moltenFill;
        }

        // Marco de las barras: el sprite del relicario si existe, si no un
        // fondo oscuro.
        private static void StyleInfernalTrack(Image image)
        {
            image.raycastTarget = false;
            image.sprite = LNE_EmbeddedIconLoader.LoadSprite(InfernalBarFrame);
            image.color = image.sprite != null ? Color.white : new Color(0.08f, 0.018f, 0.012f, 0.95f);
        }

        // HUD propio del linaje.
        private static GameObject _hud;
        private static RectTransform _emberFillRect;
        private static Image _emberFill;
        private static Text _tierText;
        private static Text _emberText;
        private static Text _statusText;
        private static Image _iconFireball, _iconSmoke, _iconStrike, _iconConflagration;
        private static Text _stateFireball, _stateSmoke, _stateStrike, _stateConflagration;
        private static float _nextHud;

        private static void EnsureHud()
        {
            // Built once under the game HUD: bottom-centre, 150 px up, 430 by 78. It holds the
            // tier, ember and status texts, an ember bar clipped by RectMask2D, and four ability
            // slots. It starts hidden and UpdateHud shows it. While the game HUD does not exist
            // yet, it retries on the next frame.
            if (_hud != null || Hud.instance == null) return;
            _hud = new GameObject("LNE_TieflingInfernalHUD");
            _hud.transform.SetParent(Hud.instance.transform, false);
            RectTransform hudRect = _hud.AddComponent<RectTransform>();
            hudRect.anchorMin = new Vector2(0.5f, 0f);
            hudRect.anchorMax = new Vector2(0.5f, 0f);
            hudRect.pivot = new Vector2(0.5f, 0f);
            hudRect.sizeDelta = new Vector2(430f, 78f);
            hudRect.anchoredPosition = new Vector2(0f, 150f);

            GameObject panel = HudRect(_hud.transform, "Panel", Vector2.zero, new Vector2(430f, 78f));
            Image panelBg = panel.AddComponent<Image>();
            panelBg.raycastTarget = false;
            panelBg.color = new Color(0.05f, 0.012f, 0.01f, 0.9f);
            _tierText = HudText(panel.transform, "Tier", new Vector2(-52f, 57f), new Vector2(210f, 14f), 11, new Color(1f, 0.72f, 0.45f, 1f));
            _emberText = HudText(panel.transform, "Embers", new Vector2(-52f, 39f), new Vector2(210f, 16f), 13, new Color(1f, 0.9f, 0.78f, 1f));

            GameObject track = HudRect(panel.transform, "EmberTrack", new Vector2(-52f, 10f), new Vector2(222f, 28f));
            Image trackBg = track.AddComponent<Image>();
            StyleInfernalTrack(trackBg);
            // RectMask2D recorta el relleno por rectángulo, sin depender del
            // alfa del sprite.
            GameObject fillClip = HudStretch(track.transform, "EmberFillClip", new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fillClip.AddComponent<RectMask2D>();
            GameObject fillObj = HudStretch(fillClip.transform, "EmberFill", Vector2.zero, Vector2.zero);
            _emberFillRect = fillObj.GetComponent<RectTransform>();
            // The fill is anchored to the left edge; raising anchorMax.x from 0 to 1 reveals it
            // left to right, and the clip trims it to the track.
            _emberFillRect.anchorMin = new Vector2(0f, 0f);
            _emberFillRect.anchorMax = new Vector2(0f, 1f);
            _emberFillRect.pivot = new Vector2(0f, 0.5f);
            _emberFillRect.offsetMin = Vector2.zero;
            _emberFillRect.offsetMax = Vector2.zero;
            _emberFill = fillObj.AddComponent<Image>();
            _emberFill.raycastTarget = false;
            _emberFill.sprite = MoltenFill();
            _emberFill.color = Color.white;
            _statusText = HudText(panel.transform, "Status", new Vector2(-52f, 0f), new Vector2(210f, 12f), 10, new Color(1f, 0.78f, 0.6f, 1f));

            // Slots are labelled with the key names at build time; UpdateHud rewrites their state
            // text on each refresh.
            HudSlot(panel.transform, "Fireball", new Vector2(92f, 13f), FireballIcon, FireballKey.ToString(), out _iconFireball, out _stateFireball);
            HudSlot(panel.transform, "Smoke", new Vector2(157f, 13f), SmokeIcon, SmokeKey.ToString(), out _iconSmoke, out _stateSmoke);
            HudSlot(panel.transform, "Strike", new Vector2(222f, 13f), StrikeIcon, T("GOLPE", "STRIKE"), out _iconStrike, out _stateStrike);
            HudSlot(panel.transform, "Conflagration", new Vector2(287f, 13f), ConflagrationIcon, T("LLAMAS", "FLAMES"), out _iconConflagration, out _stateConflagration);
            LNE_CompactRaceHud.Configure(_hud, "Tiefling");
            _hud.SetActive(false);
        }

        private static void UpdateHud(Player player, bool alive)
        {
            // Refreshes at most every 0.1 s, and shows only while alive with the ShowHud option on
            // or unset.
            if (_hud == null || player == null || Time.time < _nextHud) return;
            _nextHud = Time.time + 0.1f;
            bool show = alive && (LNE_TieflingInfernalConfig.ShowHud == null || LNE_TieflingInfernalConfig.ShowHud.Value);
            if (_hud.activeSelf != show) _hud.SetActive(show);
            if (!show) return;

            int tier = GetBossTier(player);
            // Example: 55 embers fills 55% of the track.
            float fraction = Mathf.Clamp01(_embers / EmberMax);
            if (_emberFillRect != null) _emberFillRect.anchorMax = new Vector2(fraction, 1f);
            if (_emberFill != null)
            {
                Color melt = Color.Lerp(new Color(0.65f, 0.4f, 0.3f, 0.95f), Color.white, fraction);
                // A full pool makes the fill pulse toward pale orange.
                if (fraction >= 0.999f) melt = Color.Lerp(melt, new Color(1f, 0.86f, 0.65f), Mathf.PingPong(Time.time * 2f, 1f) * 0.3f);
                _emberFill.color = melt;
            }
            SetText(_emberText, T("BRASAS DEL LEGADO  ", "LEGACY EMBERS  ") + Mathf.FloorToInt(_embers) + " / " + Mathf.RoundToInt(EmberMax));
            // The tier is shown 1-based, so tier 0 reads as tier 1.
            SetText(_tierText, T("LEGADO INFERNAL · NIVEL ", "INFERNAL LEGACY · TIER ") + (tier + 1) + "\n" + T("Daño de tus llamas: x", "Flame damage: x") + LNE_RaceProgression.AbilityPower(tier).ToString("0.##", CultureInfo.InvariantCulture));

            float current = Mathf.Max(0f, player.GetEitr());
            float max = 0f;
            try { max = player.GetMaxEitr(); } catch { }
            string status;
            // Status priority: hidden in smoke, then the armed strike countdown, then Eitr plus
            // any passive ember source.
            if (_hidden) status = T("OCULTO EN EL HUMO", "HIDDEN IN THE SMOKE");
            else if (_strikeUntil > Time.time) status = T("GOLPE INFERNAL ARMADO · ", "INFERNAL STRIKE READY · ") + Mathf.CeilToInt(_strikeUntil - Time.time) + " s";
            else
            {
                status = "EITR " + Mathf.FloorToInt(current) + " / " + Mathf.FloorToInt(max);
                if (_emberSource == EmberSource.Ashlands) status += T(" · CENIZA +", " · ASH +") + Cfg(LNE_TieflingInfernalConfig.EmbersAshlandsRegen, 2f).ToString("0.#", CultureInfo.InvariantCulture) + "/s";
                else if (_emberSource == EmberSource.Sun) status += T(" · SOL +", " · SUN +") + Cfg(LNE_TieflingInfernalConfig.EmbersSunRegen, 0.75f).ToString("0.##", CultureInfo.InvariantCulture) + "/s";
            }
            SetText(_statusText, status);

            // While charging, the fireball slot shows the charge percent; otherwise it shows its
            // cooldown.
            string fireball = _phase == Phase.Charging ? Mathf.RoundToInt(ChargeAt(Time.time - _chargeStart, _chargeTier) * EmberMax) + "%" : Cooldown(_fireballReadyAt);
            SetText(_stateFireball, FireballKey + "\n" + fireball);
            SetAlpha(_iconFireball, Time.time >= _fireballReadyAt ? 1f : 0.55f);

            bool smokeLearned = tier >= SmokeUnlock;
            SetText(_stateSmoke, SmokeKey + "\n" + (smokeLearned ? Cooldown(_smokeReadyAt) : T("BLOQ", "LOCK")));
            // Icon alpha is 0.28 when locked, 0.55 on cooldown and 1 when ready.
            SetAlpha(_iconSmoke, !smokeLearned ? 0.28f : Time.time >= _smokeReadyAt ? 1f : 0.55f);

            bool strikeLearned = tier >= StrikeUnlock;
            bool armed = _strikeUntil > Time.time;
            SetText(_stateStrike, T("GOLPE", "STRIKE") + "\n" + (!strikeLearned ? T("BLOQ", "LOCK") : armed ? T("ARMADO", "ARMED") : T("PASIVA", "PASSIVE")));
            SetAlpha(_iconStrike, !strikeLearned ? 0.28f : (armed ? 1f : 0.62f));

            bool conflagrationLearned = tier >= ConflagrationUnlock;
            SetText(_stateConflagration, T("LLAMAS", "FLAMES") + "\n" + (conflagrationLearned ? T("PASIVA", "PASSIVE") : T("BLOQ", "LOCK")));
            SetAlpha(_iconConflagration, conflagrationLearned ? 0.85f : 0.28f);
        }

        private static string Cooldown(float readyAt)
        {
            // Remaining seconds are rounded up, so 0.3 s shows "1s"; under 0.05 s counts as ready.
            float remaining = readyAt - Time.time;
            return remaining > 0.05f ? Mathf.CeilToInt(remaining) + "s" : T("LISTO", "READY");
        }

        // Barra de carga: aparece sobre el HUD mientras se sostiene la bola y
        // parpadea cerca del estallido.
        private static GameObject _chargeBar;
        private static RectTransform _chargeFill;
        private static Image _chargeFillImage;
        private static Text _chargeText;
        private const float ChargeBarWidth = 212f;

        private static void UpdateChargeBar(Player player)
        {
            // Visible only while charging and while the main HUD is shown. "Near" means full
            // charge with 2.2 s or less before overload, the same span in which the orb shakes.
            // Then the fill flashes red about three times a second and the label warns.
            bool active = _phase == Phase.Charging && player != null && _hud != null && _hud.activeInHierarchy;
            if (!active)
            {
                if (_chargeBar != null && _chargeBar.activeSelf) _chargeBar.SetActive(false);
                return;
            }
            EnsureChargeBar();
            if (_chargeBar == null) return;
            if (!_chargeBar.activeSelf) _chargeBar.SetActive(true);

            float held = Time.time - _chargeStart;
            float fraction = ChargeAt(held, _chargeTier);
            float remaining = Mathf.Max(0f, OverloadTime(_chargeTier) - held);
            bool near = fraction >= 0.999f && remaining <= 2.2f;
            _chargeFill.anchorMax = new Vector2(fraction, 1f);
            Color fill = Color.Lerp(new Color(0.8f, 0.55f, 0.4f, 0.95f), Color.white, fraction);
            if (near) fill = Color.Lerp(fill, new Color(1f, 0.22f, 0.12f), Mathf.PingPong(Time.time * 6f, 1f));
            _chargeFillImage.color = fill;
            string label;
            // Labels: percent while charging, seconds left at full charge, then the unstable
            // warning.
            if (fraction < 0.999f) label = T("CARGA ", "CHARGE ") + Mathf.RoundToInt(fraction * EmberMax) + "%";
            else if (!near) label = T("AL MÁXIMO · aguanta ", "MAX · holds ") + Mathf.CeilToInt(remaining) + " s";
            else label = T("¡INESTABLE! ", "UNSTABLE! ") + Mathf.CeilToInt(remaining) + " s";
            SetText(_chargeText, label);
        }

        private static void EnsureChargeBar()
        {
            // Built once as a child of the HUD, anchored to its top edge and growing upward from 4
            // px above it. The fill clip and the text are inset by fixed offsets to sit within the
            // frame sprite. It starts hidden.
            if (_chargeBar != null || _hud == null) return;
            _chargeBar = new GameObject("LNE_TieflingChargeBar");
            _chargeBar.transform.SetParent(_hud.transform, false);
            RectTransform barRect = _chargeBar.AddComponent<RectTransform>();
            barRect.anchorMin = new Vector2(0.5f, 1f);
            barRect.anchorMax = new Vector2(0.5f, 1f);
            barRect.pivot = new Vector2(0.5f, 0f);
            barRect.anchoredPosition = new Vector2(0f, 4f);
            barRect.sizeDelta = new Vector2(220f, 52f);

            Image trackBg = _chargeBar.AddComponent<Image>();
            StyleInfernalTrack(trackBg);
            GameObject fillClip = HudStretch(_chargeBar.transform, "ChargeFillClip", new Vector2(22f, 19f), new Vector2(-22f, -23f));
            fillClip.AddComponent<RectMask2D>();
            GameObject fillObj = HudStretch(fillClip.transform, "Fill", Vector2.zero, Vector2.zero);
            _chargeFill = fillObj.GetComponent<RectTransform>();
            _chargeFill.anchorMin = Vector2.zero;
            _chargeFill.anchorMax = new Vector2(0f, 1f);
            _chargeFill.pivot = new Vector2(0f, 0.5f);
            _chargeFill.offsetMin = _chargeFill.offsetMax = Vector2.zero;
            _chargeFillImage = fillObj.AddComponent<Image>();
            _chargeFillImage.raycastTarget = false;
            _chargeFillImage.sprite = MoltenFill();
            _chargeFillImage.color = Color.white;

            // Texto centrado en la franja del marco.
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(_chargeBar.transform, false);
            RectTransform textRect = textObj.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(0f, 48f);
            textRect.offsetMax = new Vector2(0f, 16f);
            _chargeText = textObj.AddComponent<Text>();
            _chargeText.raycastTarget = false;
            _chargeText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _chargeText.fontSize = 10;
            _chargeText.fontStyle = FontStyle.Bold;
            _chargeText.alignment = TextAnchor.MiddleCenter;
            _chargeText.color = new Color(1f, 0.95f, 0.88f, 1f);
            Outline outline = textObj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);
            _chargeBar.SetActive(false);
        }

        private static GameObject HudRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            // Child rect anchored and pivoted at its parent's bottom centre, so position is
            // measured from there.
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return obj;
        }

        private static GameObject HudStretch(Transform parent, string name, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Child rect stretched over its parent with fixed insets: a positive offsetMin and a
            // negative offsetMax shrink it inward.
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return obj;
        }

        private static Text HudText(Transform parent, string name, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            // Bold, centred built-in Arial with a 1 px black outline that ignores raycasts.
            GameObject obj = HudRect(parent, name, position, size);
            Text text = obj.AddComponent<Text>();
            text.raycastTarget = false;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            Outline outline = obj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        // Ranura: caja oscura fina, icono ocupando el frente y estado debajo.
        private static void HudSlot(Transform parent, string name, Vector2 position, string iconFile, string key, out Image icon, out Text state)
        {
            GameObject slot = HudRect(parent, name, position, new Vector2(56f, 52f));
            Image bg = slot.AddComponent<Image>();
            bg.raycastTarget = false;
            bg.color = new Color(0.04f, 0.01f, 0.01f, 0.16f);
            GameObject iconObject = HudRect(slot.transform, "Icon", new Vector2(0f, 12f), new Vector2(44f, 38f));
            icon = iconObject.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(iconFile);
            state = HudText(slot.transform, "State", Vector2.zero, new Vector2(56f, 18f), 9, new Color(1f, 0.93f, 0.85f, 0.98f));
            state.text = key + "\n" + T("LISTO", "READY");
        }

        private static void SetText(Text text, string value)
        {
            // Assignment is skipped when the text is unchanged, so the label is not marked dirty
            // on every refresh.
            if (text != null && text.text != value) text.text = value;
        }

        private static void SetAlpha(Image image, float alpha)
        {
            // Keeps the image's colour and changes only its alpha, clamped to 0..1.
            if (image == null) return;
            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }

        // -- Entrada -----------------------------------------------------------
        private static bool GameplayInputBlocked()
        {
            // An open race panel, focused chat, console, menu, text input, inventory or map blocks
            // ability keys. Each test has its own try, so one failing check does not stop the
            // others.
            try { if (ObleTo.UI.LNE_RacePanelGameplayInputBlock.BlocksGameplay) return true; } catch { }
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return true; } catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; } catch { }
            try { if (Minimap.IsOpen()) return true; } catch { }
            return false;
        }

        // -- Textos del compendio -------------------------------------------
        private static string T(string spanish, string english) => LNE_Localization.Select(spanish, english);
        private static string Rich(string value, string color) => "<color=" + color + ">" + value + "</color>";
        private static string Value(string value) => Rich(value, "#FFB24A");
        private static string Good(string value) => Rich(value, "#FFD27A");
        private static string Section(string value) => "<b>" + Rich(value, "#FF6A2B") + "</b>";
        private static string N(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        internal static string Guide(Player player)
        {
            // Builds the compendium page from live values: the current tier, the number of bosses
            // credited, and stats at zero and full charge with no embers, so the numbers follow
            // config and skill. Locked upgrades still show their text, marked with the boss that
            // unlocks them.
            int tier = GetBossTier(player);
            int count = 0;
            for (int i = 0; i < BossTokens.Length; i++) { if (HasBoss(player, i)) count++; }
            FireballStats calm = Stats(player, tier, 0f, 0f);
            FireballStats full = Stats(player, tier, 1f, 0f);
            float burnPercent = BurnShare;
            System.Text.StringBuilder text = new System.Text.StringBuilder(4200);
            text.AppendLine("<b>" + Rich(T("LEGADO INFERNAL", "INFERNAL LEGACY"), "#FF5A1F") + "</b>");
            text.AppendLine(Rich(T("La sangre de un pacto antiguo arde en tus venas. No es una maldición: es una herencia, y cada señor del mundo que cae ante ti despierta otra parte de ella.", "The blood of an ancient pact burns in your veins. It is not a curse but an inheritance, and every lord of the world that falls before you awakens another part of it."), "#E8C3A0"));
            // The tier shows as tier + 1 out of 9, and bosses out of 8.
            text.AppendLine(T("Nivel del legado", "Legacy tier") + ": " + Value((tier + 1) + " / 9") + " | " + T("Jefes personales", "Personal bosses") + ": " + Value(count + " / 8") + " | " + T("Poder de tus llamas", "Flame power") + ": " + Value("x" + LNE_RaceProgression.AbilityPower(tier).ToString("0.##", CultureInfo.InvariantCulture)));
            text.AppendLine(T("Cada jefe cuenta una vez y solo si estabas cerca con este linaje activo. El daño también sube con tu habilidad de Magia elemental.", "Each boss counts once and only if you were nearby with this lineage active. Damage also grows with your Elemental Magic skill."));
            text.AppendLine();
            text.AppendLine(Section(T("RESERVA INFERNAL", "INFERNAL RESERVE")) + " " + Value(N(InfernalReserve(tier)) + " Eitr"));
            text.AppendLine("• " + T("Eitr propio del linaje, sin necesidad de comida; crece con cada jefe hasta ", "The lineage's own Eitr, no food needed; it grows with every boss up to ") + Value(N(InfernalReserve(8))) + T(". La comida con Eitr se suma encima.", ". Eitr food adds on top."));
            text.AppendLine();
            text.AppendLine(Section(T("BRASAS DEL LEGADO", "LEGACY EMBERS")) + " " + Value(Mathf.FloorToInt(_embers) + " / " + Mathf.RoundToInt(EmberMax)));
            text.AppendLine("• " + T("Ganas brasas al quemar enemigos", "You gain embers by burning enemies") + ": " + Value("+" + N(Cfg(LNE_TieflingInfernalConfig.EmbersPerHit, 4f))) + T(" por enemigo alcanzado, ", " per enemy hit, ") + Value("+" + N(Cfg(LNE_TieflingInfernalConfig.EmbersPerKill, 8f))) + T(" si muere ardiendo y ", " if it dies burning and ") + Value("+1/s") + T(" por cada enemigo que arde cerca (máx. 4/s).", " per burning enemy nearby (max 4/s)."));
            text.AppendLine("• " + T("De día con cielo despejado y sin techo se rellenan solas: ", "On a clear day, outdoors, they refill by themselves: ") + Value("+" + Cfg(LNE_TieflingInfernalConfig.EmbersSunRegen, 0.75f).ToString("0.##", CultureInfo.InvariantCulture) + "/s") + T(". En Ashlands, a cualquier hora: ", ". In the Ashlands, at any hour: ") + Value("+" + Cfg(LNE_TieflingInfernalConfig.EmbersAshlandsRegen, 2f).ToString("0.#", CultureInfo.InvariantCulture) + "/s") + ".");
            text.AppendLine("• " + T("Tras 10 s sin ganar brasas se apagan ", "After 10 s without gaining embers they fade ") + Value(N(Cfg(LNE_TieflingInfernalConfig.EmbersDecay, 4f)) + "/s") + ".");
            text.AppendLine("• " + T("Si te falta Eitr, las brasas pagan la diferencia: ", "If you lack Eitr, embers pay the difference: ") + Value(N(EmbersPerEitr) + T(" brasas por punto de Eitr.", " embers per Eitr point.")));
            text.AppendLine("• " + T("Se consumen solas al usar una habilidad y la potencian: Bola de Fuego hasta ", "They are consumed automatically to empower abilities: Fireball up to ") + Value(FireballEmberCap + T(" (+1% de daño c/u)", " (+1% damage each)")) + T(", Humo hasta ", ", Smoke up to ") + Value(SmokeEmberCap + T(" (+1% de tamaño y duración)", " (+1% size and duration)")) + T(", Golpe Infernal hasta ", ", Infernal Strike up to ") + Value(StrikeEmberCap + T(" (+2.5% c/u)", " (+2.5% each)")) + ".");
            text.AppendLine();
            text.AppendLine(Section(T("BOLA DE FUEGO VIVIENTE", "LIVING FIREBALL")) + " " + Rich("[" + FireballKey + "]", "#FFD166"));
            text.AppendLine("• " + T("Toque: la lanzas al instante. Mantener: nace en tu palma y crece; al soltar sale con toda la carga.", "Tap: throw it at once. Hold: it is born in your palm and grows; release to throw it with the full charge."));
            text.AppendLine("• " + T("Daño de la explosión", "Explosion damage") + ": " + Value(N(calm.Damage)) + " → " + Good(N(full.Damage)) + T(" con carga completa (", " at full charge (") + Value(Mathf.RoundToInt(burnPercent * EmberMax) + "%") + T(" quema con el tiempo, el resto es impacto).", " burns over time, the rest is impact)."));
            text.AppendLine("• " + T("Radio", "Radius") + ": " + Value(N(calm.Radius) + " m") + " → " + Good(N(full.Radius) + " m") + " | " + T("Carga completa en", "Full charge in") + " " + Value(N(ChargeTime(tier)) + " s") + " | " + T("Eitr", "Eitr") + ": " + Value(N(Cfg(LNE_TieflingInfernalConfig.FireballCost, 10f))) + " + " + Value(N(Cfg(LNE_TieflingInfernalConfig.FireballChargeCost, 8f))) + T(" al soltarla a carga completa", " on release at full charge") + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_TieflingInfernalConfig.FireballCooldown, 4f)) + " s"));
            text.AppendLine("• " + Rich(T("Está viva", "It is alive"), "#FF9A55") + ": " + T("mientras la sostienes, los monstruos a ", "while you hold it, monsters within ") + Value(N(FearRadius(tier)) + " m") + T(" huyen de ella, incluso los que nunca le temieron al fuego. Los jefes no.", " flee from it, even those that never feared fire. Bosses do not."));
            text.AppendLine("• " + Rich(T("Inestable", "Unstable"), "#FF5A5A") + ": " + T("si la retienes más de ", "if you hold it longer than ") + Value(N(OverloadTime(tier)) + " s") + T(" estalla en tu mano: pierdes ", " it bursts in your hand: you lose ") + Value(Mathf.RoundToInt(Cfg(LNE_TieflingInfernalConfig.OverloadSelfDamage, 0.15f) * EmberMax) + "%") + T(" de tu vida máxima, quema a los enemigos cercanos y la recarga se duplica. Clic derecho la apaga (pierdes el Eitr base y queda media recarga).", " of your maximum health, it burns nearby enemies and the cooldown doubles. Right click snuffs it out (the base Eitr is lost and half the cooldown applies)."));
            text.AppendLine();
            AppendUpgrade(text, tier, StrikeUnlock, T("GOLPE INFERNAL", "INFERNAL STRIKE"), T("Al lanzar la bola tu arma queda envuelta en fuego ", "Throwing the fireball wreathes your weapon in fire for ") + Value(N(Cfg(LNE_TieflingInfernalConfig.StrikeWindow, 10f)) + " s") + T(": el siguiente golpe cuerpo a cuerpo inflige ", ": your next melee hit deals ") + Value("+" + N(Power(player, Cfg(LNE_TieflingInfernalConfig.StrikeDamage, 12f)))) + T(" de fuego (también a los que alcance el mismo tajo).", " fire damage (also to everything the same swing reaches)."));
            float smokeRadius = Curve(LNE_TieflingInfernalConfig.SmokeRadius, DefSmokeRadius, tier);
            float smokeDuration = Curve(LNE_TieflingInfernalConfig.SmokeDuration, DefSmokeDuration, tier);
            string smokeBody = T("Una nube densa de humo negro donde miras (hasta 14 m) de ", "A dense black smoke cloud where you look (up to 14 m), ") + Value(N(smokeRadius) + " m") + T(" durante ", " wide, lasting ") + Value(N(smokeDuration) + " s") + T(". Los monstruos no ven ni oyen a nadie dentro, a través ni desde ella (salvo a menos de 2.5 m) y pierden a su presa. Eitr: ", ". Monsters cannot see or hear anyone inside it, through it or from within it (except within 2.5 m) and lose their prey. Eitr: ") + Value(N(Cfg(LNE_TieflingInfernalConfig.SmokeCost, 14f))) + " | " + T("Recarga", "Cooldown") + ": " + Value(N(Cfg(LNE_TieflingInfernalConfig.SmokeCooldown, 22f)) + " s") + ".";
            float smokeBlind = Cfg(LNE_TieflingInfernalConfig.SmokeBlindSeconds, 3f);
            if (smokeBlind > 0f) smokeBody += " " + T("PvP: ciega ", "PvP: blinds ") + Value(N(smokeBlind) + " s") + T(" a los jugadores que alcanza (con PvP activado).", " the players it catches (with PvP on).");
            if (!(tier < SmokeSlowUnlock)) smokeBody += " " + T("Ralentiza ", "Slows by ") + Value(Mathf.RoundToInt(Cfg(LNE_TieflingInfernalConfig.SmokeSlow, 0.3f) * EmberMax) + "%") + ".";
            if (!(tier < SmokeBurnUnlock)) smokeBody += " " + T("Arde: ", "Burns: ") + Value(N(Power(player, Cfg(LNE_TieflingInfernalConfig.SmokeBurnDamage, 3f))) + "/s") + ".";
            AppendUpgrade(text, tier, SmokeUnlock, T("HUMO DEL ABISMO", "ABYSSAL SMOKE") + " " + Rich("[" + SmokeKey + "]", "#FFD166"), smokeBody);
            AppendUpgrade(text, tier, ConflagrationUnlock, T("CONFLAGRACIÓN", "CONFLAGRATION"), T("Cada explosión aviva a todo enemigo que ya ardía a ", "Every explosion stokes each enemy already burning within ") + Value(N(Cfg(LNE_TieflingInfernalConfig.ConflagrationRadius, 12f)) + " m") + T(" (hasta 6): una lengua de fuego salta hacia él e inflige ", " (up to 6): a tongue of fire leaps to it and deals ") + Value(N(Power(player, Cfg(LNE_TieflingInfernalConfig.ConflagrationDamage, 10f)))) + ".");
            AppendUpgrade(text, tier, AshUnlock, T("CENIZA DE ASHLANDS", "ASHLANDS CINDERS"), T("Las explosiones dejan el suelo ardiendo ", "Explosions leave the ground burning for ") + Value(N(Cfg(LNE_TieflingInfernalConfig.AshDuration, 3f)) + " s") + ": " + Value(N(Power(player, Cfg(LNE_TieflingInfernalConfig.AshDamage, 4f))) + "/s") + T(" de fuego.", " fire damage."));
            text.AppendLine();
            text.AppendLine(Section(T("PROGRESIÓN DEL LEGADO", "LEGACY PROGRESSION")));
            string[] bosses = { "Eikthyr", T("El Sabio", "The Elder"), T("Tuétano", "Bonemass"), "Moder", "Yagluth", T("La Reina", "The Queen"), "Fader", "Deep North" };
            string[] unlocks = { T("El trueno del ciervo despierta el Golpe Infernal.", "The stag's thunder awakens Infernal Strike."), T("Las raíces del bosque te enseñan el Humo del Abismo [H].", "The forest roots teach you Abyssal Smoke [H]."), T("El hedor del pantano: el humo ralentiza y la explosión crece.", "The swamp stench: the smoke slows and the explosion grows."), T("El aliento del dragón: Conflagración.", "The dragon's breath: Conflagration."), T("El fuego de Yagluth: carga 25% más rápida, aura de miedo mayor y humo que arde.", "Yagluth's fire: 25% faster charge, wider fear aura and burning smoke."), T("La niebla de la Reina: humo más grande y duradero.", "The Queen's mist: larger, longer smoke."), T("Las cenizas de Fader: Ceniza de Ashlands.", "Fader's ashes: Ashlands Cinders."), T("El legado completo: máximo poder, carga y área.", "The full legacy: maximum power, charge and area.") };
            // The bosses and unlocks arrays follow BossTokens order, so index i matches
            // HasBoss(player, i).
            for (int i = 0; i < bosses.Length; i++)
            {
                bool mine = HasBoss(player, i);
                text.AppendLine("• " + Rich(bosses[i] + " — " + (mine ? T("Completado", "Completed") : T("Pendiente", "Pending")), mine ? "#FFB24A" : "#BFA593") + ": " + unlocks[i]);
            }
            return text.ToString();
        }

        private static void AppendUpgrade(System.Text.StringBuilder text, int tier, int unlock, string title, string body)
        {
            // An unlock tier of 0 or less shows no boss hint.
            bool learned = tier >= unlock;
            string pending = unlock <= 0 ? "" : T(" (se despierta con ", " (awakens with ") + BossName(unlock) + ")";
            text.AppendLine(Section(title) + (learned ? "" : " " + Rich(T("BLOQUEADO", "LOCKED") + pending, "#9C8573")));
            text.AppendLine("• " + body);
        }

        private static string BossName(int tier)
        {
            // Maps an unlock tier to the boss that grants it; 8 and any unlisted value fall to
            // Deep North.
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

        // -- Parches -------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// A relay is attached as soon as a player object wakes, so messages can flow from the
            /// start.
            /// </summary>
            private static void Postfix(Player __instance) => EnsureRelay(__instance);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                // Runs for every player. First comes that player's charge visual, so remote orbs
                // follow remote hands. Then, for the local player only, the ability logic, the
                // world tick, and the veil and blindness run, each under its own try. An ability
                // exception cancels the charge without penalty; a visual exception stops that
                // visual.
                if (__instance == null) return;
                EnsureRelay(__instance);
                ChargeVisual visual;
                if (Visuals.Count > 0 && Visuals.TryGetValue(__instance, out visual) && visual != null)
                {
                    try { UpdateVisual(__instance, visual); }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[LNE Tiefling] Efecto de carga: " + ex.Message);
                        StopVisual(__instance);
                    }
                }
                if (__instance != Player.m_localPlayer) return;
                try { UpdateLocal(__instance); }
                catch (Exception ex)
                {
                    Debug.LogWarning("[LNE Tiefling] " + ex.Message);
                    CancelCharge(__instance, false);
                }
                try { TickWorld(); }
                catch (Exception ex) { Debug.LogWarning("[LNE Tiefling] Monstruos: " + ex.Message); }
                // El velo y la ceguera se actualizan siempre, sea cual sea la raza.
                try { UpdateVeil(__instance); UpdateBlind(__instance); }
                catch (Exception ex) { WarnHud(ex); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerOnDestroyPatch
        {
            private static void Prefix(Player __instance)
            {
                // Removes the charge visual and remote glow of any destroyed player. For the local
                // player it also resets the phase, embers, strike, ignite records and every fear
                // it switched on, so none of it carries over. Cooldown deadlines are left as they
                // are.
                if (__instance == null) return;
                StopVisual(__instance);
                SetRemoteGlow(__instance, false);
                if (__instance == Player.m_localPlayer)
                {
                    _phase = Phase.None;
                    _embers = 0f;
                    _strikeUntil = 0f;
                    if (_strikeGlow != null) UnityEngine.Object.Destroy(_strikeGlow);
                    _strikeGlow = null;
                    Ignited.Clear();
                    RestoreScared();
                }
            }
        }

        // Reserva infernal: se suma al Eitr total, descontando el Eitr extra
        // que ya aporta el efecto de la raza.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class InfernalReservePatch
        {
            /// <summary>
            /// Priority 0 runs this postfix after those with higher priority. It adds the reserve
            /// minus Eitr the race effect already grants, never a negative amount. Example: a
            /// reserve of 24 with a race effect of 10 Eitr adds 14, while an effect of 30 adds 0.
            /// </summary>
            [HarmonyPriority(0)]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (__instance == null || !IsTiefling(__instance)) return;
                eitr += Mathf.Max(0f, InfernalReserve(GetBossTier(__instance)) - RaceEitr(__instance));
            }
        }

        // Mientras la bola se carga o se lanza, el jugador local no puede
        // iniciar un ataque.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StartAttackPatch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Returning false skips the original method, and __result false reports that no
                // attack started; other characters, and the local player while idle, pass through.
                if (_phase == Phase.None || !(__instance is Player) || __instance != Player.m_localPlayer) return true;
                __result = false;
                return false;
            }
        }

        // Golpe Infernal: el primer golpe cuerpo a cuerpo del jugador local
        // con el arma armada consume el efecto; durante 0.15 s el mismo tajo
        // aplica el bonus de fuego a todo lo que alcance.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class StrikeDamagePatch
        {
            /// <summary>
            /// Priority 600 runs this before default-priority prefixes on Character.Damage. It acts
            /// only on a melee, non-ranged hit by the local tiefling against a target CanDamage
            /// allows, while the strike is armed or within 0.15 s of being consumed.
            /// </summary>
            [HarmonyPriority(600)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null) return;
                float now = Time.time;
                bool armed = _strikeUntil > now;
                bool consumed = now - _strikeConsumedAt <= 0.15f;
                if (!armed && !consumed) return;
                Player local = Player.m_localPlayer;
                if (local == null || __instance == local || hit.m_ranged || !IsMeleeSkill(hit.m_skill)) return;
                if (hit.GetAttacker() != local || !IsTiefling(local) || !CanDamage(local, __instance)) return;
                if (armed)
                {
                    // The first qualifying hit takes up to 20 embers and sets the bonus to
                    // Power(StrikeDamage) × (1 + 0.025 × embers), so 20 embers give ×1.5. It then
                    // disarms, flashes and broadcasts H, and grants the per-hit embers.
                    float taken = TakeEmbers(StrikeEmberCap);
                    _strikeBonus = Power(local, Cfg(LNE_TieflingInfernalConfig.StrikeDamage, 12f)) * (1f + 0.025f * taken);
                    _strikeConsumedAt = now;
                    ClearStrike(local, true);
                    Vector3 flash = hit.m_point != Vector3.zero ? hit.m_point : __instance.GetCenterPoint();
                    try { LNE_TieflingVfx.StrikeBurst(flash); } catch { }
                    Send(local, "H;" + V(flash));
                    GainEmbers(Cfg(LNE_TieflingInfernalConfig.EmbersPerHit, 4f));
                }
                // This hit and every other hit within 0.15 s of consumption get the same bonus
                // fire and are marked as ignited.
                hit.m_damage.m_fire += _strikeBonus;
                MarkIgnited(__instance);
            }
        }

        // El humo del abismo corta la vista y el oído de los monstruos.
        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        private static class SmokeSightPatch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                // Returning false skips the original check and reports the target as unseen
                // whenever LNE_TieflingSmokeCloud.Blocks returns true for this pair.
                if (!LNE_TieflingSmokeCloud.Blocks(me, target)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Transform), typeof(float), typeof(Character) })]
        private static class SmokeHearingPatch
        {
            private static bool Prefix(Transform me, Character target, ref bool __result)
            {
                // Same rule for hearing: when Blocks returns true, the target is reported as
                // unheard.
                if (!LNE_TieflingSmokeCloud.Blocks(me, target)) return true;
                __result = false;
                return false;
            }
        }
    }
}
