/*
 * Runs the Niflborn lineage's abilities for the local player from a postfix on Player.Update. Each
 * frame, UpdateLocal refreshes the HUD, adds frost from GetFrostPerSecond, expires the Ice Armor
 * and reads the Heart and Breath keys. Heart of Niflheim spends frost, hits nearby characters and
 * starts an Ice Armor, whose reserve a prefix on Character.RPC_Damage spends before damage reaches
 * the player. Breath of Winter drains frost while held, pulsing a frost cone, and running dry ends
 * it in Thaw. Per-player state sits in dictionaries keyed by Player and is cleared when the player
 * is destroyed, while the channel and HUD state are single static fields. Casts are announced to
 * other clients as short text payloads through the player's relay component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    // Niflborn abilities: the frost reserve fed by night and cold, Heart of Niflheim (V: frost
    // burst around the Niflborn and the Ice Armor reserve), Breath of Winter (H held: a frost cone
    // after The Elder) and Thaw (the core ran dry: +15% damage taken, no frost generation).
    [HarmonyPatch]
    internal static partial class LNE_NiflbornPermafrostSystem
    {
        /// <summary>
        /// Used only when the matching config entry is null; ShortcutDown, ShortcutHeld and
        /// ShortcutLabel all fall back to these keys.
        /// </summary>
        private const KeyCode HeartFallbackKey = KeyCode.V;
        private const KeyCode BreathFallbackKey = KeyCode.H;
        /// <summary>
        /// Compared against GetBossTierForCompendium both when starting the breath and when drawing
        /// the HUD's breath row, so the two always agree on whether it is unlocked.
        /// </summary>
        private const int BreathUnlockTier = 2; // The Elder.
        /// <summary>
        /// Half of the cone's opening, measured from the flattened facing, so the whole cone spans
        /// 60 degrees.
        /// </summary>
        private const float BreathHalfAngle = 30f;
        /// <summary>
        /// Multiplier applied to the whole incoming hit while Thaw lasts.
        /// </summary>
        private const float ThawDamageTaken = 1.15f;
        /// <summary>
        /// Seconds between repeated "B" payloads while channeling, so remote clients keep showing
        /// the breath for as long as it lasts.
        /// </summary>
        private const float RemoteBreathRepeat = 1.5f;
        /// <summary>
        /// Object name of the SE_Stats status created for each Ice Armor, which shows the armor's
        /// icon and speed penalty.
        /// </summary>
        private const string IceArmorEffectName = "SE_NiflbornIceArmor";
        private const string IconFileName = "NiflbornIcon.png";

        /// <summary>
        /// Candidate clip names handed to LNE_RaceOneShotAnimation.FindClip; if none is found,
        /// PlayAbilityAnimation does nothing.
        /// </summary>
        private static readonly string[] ShieldClipNames = { "HumanM@MagicAttackCall1H01_L - Cast", "HumanM_MagicAttackCall1H01_L_-_Cast", "HumanM@MagicAttackCall1H01_L" };
        private static readonly string[] BreathClipNames = { "Fenring Cultist Flame Spell Attack", "Cultist_Attack_Flames", "FlameSpellAttack" };

        /// <summary>
        /// One active Ice Armor. It is created by StartIceArmor and dropped from Armors by
        /// EndIceArmor, which also destroys its visual and status.
        /// </summary>
        private sealed class IceArmor
        {
            /// <summary>
            /// Damage points the armor can still absorb. The RPC_Damage prefix lowers it, and it
            /// never goes below zero.
            /// </summary>
            internal float Reserve;
            /// <summary>
            /// Absolute Time.time at which UpdateLocal ends the armor with the shatter message.
            /// </summary>
            internal float EndsAt;
            internal GameObject Visual;
            /// <summary>
            /// The status instance that SEMan returned when the armor was added. It is kept so
            /// EndIceArmor removes exactly that instance.
            /// </summary>
            internal StatusEffect Status;
        }

        /// <summary>
        /// Absolute Time.time at which Heart of Niflheim can be used again. A player with no entry
        /// is ready.
        /// </summary>
        private static readonly Dictionary<Player, float> HeartReadyAt = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, float> ThawUntil = new Dictionary<Player, float>();
        /// <summary>
        /// Holds at most one armor per player, because StartIceArmor ends the old one before
        /// storing the new one.
        /// </summary>
        private static readonly Dictionary<Player, IceArmor> Armors = new Dictionary<Player, IceArmor>();

        /// <summary>
        /// Channel state is static rather than per player because only the local player's Update
        /// reaches UpdateLocal.
        /// </summary>
        private static bool _channeling;
        /// <summary>
        /// Time.time of the next breath pulse. It is advanced by fixed steps, not reset to the
        /// current time, so pulses keep an even rhythm.
        /// </summary>
        private static float _nextPulse;
        private static float _nextRemoteBreath;
        /// <summary>
        /// Trail object parented to the player while channeling. StopBreath destroys it and clears
        /// the field.
        /// </summary>
        private static GameObject _breathTrail;

        private static GameObject _hudRoot;
        private static Text _hudFrostText;
        private static Text _hudHeartText;
        private static Text _hudBreathText;
        /// <summary>
        /// Unscaled-time limit that throttles the HUD text rebuild to once every 0.2 s.
        /// </summary>
        private static float _nextHudRefresh;

        // ---------------------------------------------------------------- state read by the HUD and patches

        internal static bool HasIceArmor(Player player) => player != null && Armors.ContainsKey(player);

        /// <summary>
        /// Zero both when no armor exists and when the reserve has been spent, so HasIceArmor is
        /// what tells those two cases apart.
        /// </summary>
        internal static float GetIceArmorReserve(Player player) => player != null && Armors.TryGetValue(player, out IceArmor armor) ? armor.Reserve : 0f;

        /// <summary>
        /// A player whose entry has run out counts as not thawed. Expired entries are left in place
        /// until the player leaves the lineage or is destroyed.
        /// </summary>
        internal static bool IsThawed(Player player) => player != null && ThawUntil.TryGetValue(player, out float until) && Time.time < until;

        /// <summary>
        /// Night gives its rate; of Mountains, Wet, Cold and Freezing only the strongest is added:
        /// at night while Freezing, 0.6 + 1.8 = 2.4 per second. Thaw generates nothing.
        /// </summary>
        internal static float GetFrostPerSecond(Player player)
        {
            // Thaw is checked first, so no rate is ever added while it lasts, however cold it is.
            if (player == null || IsThawed(player)) return 0f;
            // Each Value call takes a config entry and the literal default for that rate.
            float night = EnvMan.IsNight() ? Value(LNE_RaceServerConfig.NiflbornNightFrostPerSecond, 0.6f) : 0f;
            float environment = 0f;
            // Only the strongest of the environment sources counts. For example, wet in the
            // Mountains by day gives max(1.8, 0.9) = 1.8, not 2.7.
            if (player.GetCurrentBiome() == Heightmap.Biome.Mountain) environment = Mathf.Max(environment, Value(LNE_RaceServerConfig.NiflbornMountainFrostPerSecond, 1.8f));
            SEMan seman = player.GetSEMan();
            bool wet = seman != null && seman.HaveStatusEffect(SEMan.s_statusEffectWet);
            // Weather wetness counts only when the player is not in shelter. If either call
            // throws, the exception is swallowed and wet stays false.
            if (!wet) { try { wet = EnvMan.IsWet() && !player.InShelter(); } catch { } }
            if (wet) environment = Mathf.Max(environment, Value(LNE_RaceServerConfig.NiflbornWetFrostPerSecond, 0.9f));
            if (seman != null && seman.HaveStatusEffect("Cold".GetStableHashCode())) environment = Mathf.Max(environment, Value(LNE_RaceServerConfig.NiflbornColdFrostPerSecond, 1.2f));
            if (seman != null && seman.HaveStatusEffect("Freezing".GetStableHashCode())) environment = Mathf.Max(environment, Value(LNE_RaceServerConfig.NiflbornFreezingFrostPerSecond, 1.8f));
            return Mathf.Max(0f, night + environment);
        }

        /// <summary>Ice Armor reserve: base + reward tier × per-boss, at least 1 (the compendium's figure).</summary>
        internal static float GetShieldHealth(int tier) =>
            Mathf.Max(1f, Value(LNE_RaceServerConfig.NiflbornShieldBaseHealth, 120f) + LNE_DeepNorthProgress.RewardTier(tier) * Value(LNE_RaceServerConfig.NiflbornShieldHealthPerBoss, 40f));

        /// <summary>Ice Armor duration: base + reward tier × per-boss, kept within 0.1–600 s.</summary>
        internal static float GetShieldDuration(int tier) =>
            Mathf.Clamp(Value(LNE_RaceServerConfig.NiflbornShieldDuration, 60f) + LNE_DeepNorthProgress.RewardTier(tier) * Value(LNE_RaceServerConfig.NiflbornShieldDurationPerBoss, 15f), 0.1f, 600f);

        /// <summary>
        /// A missing config entry counts as enabled, so the lineage still works before the config
        /// is bound.
        /// </summary>
        private static bool IsSystemEnabled() => LNE_RaceServerConfig.NiflbornPermafrostEnabled == null || LNE_RaceServerConfig.NiflbornPermafrostEnabled.Value;

        // ---------------------------------------------------------------- per-frame driver

        private static void UpdateLocal(Player player, float dt)
        {
            // Computed once and used both for the HUD and for the early exit, so the HUD hides on
            // the same frame the abilities stop.
            bool enabled = IsSystemEnabled() && IsNiflborn(player);
            UpdateHud(player, enabled);
            if (!enabled || player.IsDead())
            {
                // A dead or non-Niflborn player loses the channel and the armor quietly, without
                // the shatter message.
                StopBreath(player);
                EndIceArmor(player, true);
                // Another lineage keeps neither frost nor Thaw.
                if (!enabled)
                {
                    // Frost and Thaw survive death but not a change of lineage, because this
                    // branch runs only when enabled is false.
                    Frost.Remove(player);
                    ThawUntil.Remove(player);
                }
                return;
            }

            float frost = GetFrostForCompendium(player);
            // Frost keeps accruing while menus or chat block input, because this runs before the
            // input check. It is capped at MaxFrost.
            Frost[player] = Mathf.Min(MaxFrost, frost + GetFrostPerSecond(player) * dt);

            // Expiry runs before any key is read, so a Heart cast on this same frame replaces an
            // armor that has already ended.
            if (Armors.TryGetValue(player, out IceArmor armor) && Time.time >= armor.EndsAt) EndIceArmor(player, false);

            // Open chat, console, menu or inventory cancels an ongoing breath instead of just
            // pausing it.
            if (GameplayInputBlocked())
            {
                StopBreath(player);
                return;
            }

            if (ShortcutDown(LNE_RaceServerConfig.NiflbornHeartKey, HeartFallbackKey)) TryHeartOfNiflheim(player);

            if (ShortcutHeld(LNE_RaceServerConfig.NiflbornBreathKey, BreathFallbackKey))
            {
                // A start is tried only on the frame of the press. Holding the key after a failed
                // start therefore neither retries nor repeats the message each frame.
                if (!_channeling && ShortcutDown(LNE_RaceServerConfig.NiflbornBreathKey, BreathFallbackKey)) TryStartBreath(player);
                if (_channeling) ChannelBreath(player, dt);
            }
            else
            {
                StopBreath(player);
            }
        }

        // ---------------------------------------------------------------- Heart of Niflheim

        private static void TryHeartOfNiflheim(Player player)
        {
            // Checked before the frost cost, so a cast during cooldown never spends frost.
            if (HeartReadyAt.TryGetValue(player, out float readyAt) && Time.time < readyAt)
            {
                Center(player, T("Corazón de Niflheim en recarga: ", "Heart of Niflheim cooldown: ") + Mathf.CeilToInt(readyAt - Time.time) + "s");
                return;
            }
            // The cost is clamped so a configured cost above MaxFrost can still be paid. For
            // example, a cost of 50 with 62 frost leaves 12.
            float cost = Mathf.Clamp(Value(LNE_RaceServerConfig.NiflbornHeartCost, 50f), 0f, MaxFrost);
            float frost = GetFrostForCompendium(player);
            if (frost < cost)
            {
                Center(player, T("Escarcha insuficiente: ", "Not enough Frost: ") + frost.ToString("0", CultureInfo.InvariantCulture) + " / " + cost.ToString("0", CultureInfo.InvariantCulture));
                return;
            }

            // The tier is read once and feeds the damage, the armor reserve and the armor duration
            // of the same cast.
            int tier = GetBossTierForCompendium(player);
            Frost[player] = frost - cost;
            // The cooldown starts at the moment of casting, not when the armor ends. A negative
            // configured cooldown counts as zero.
            HeartReadyAt[player] = Time.time + Mathf.Max(0f, Value(LNE_RaceServerConfig.NiflbornHeartCooldown, 16f));

            float radius = Mathf.Max(0.5f, Value(LNE_RaceServerConfig.NiflbornHeartRadius, 4f));
            float damage = GetHeartDamage(player, tier);
            var targets = new List<Character>();
            // GetCharactersInRange collects characters within the radius in every direction.
            // CanDamage then filters out the caster, the dead and players without mutual PvP.
            Character.GetCharactersInRange(player.transform.position, radius, targets);
            foreach (Character target in targets)
            {
                if (!CanDamage(player, target)) continue;
                // The direction runs from the caster to the target and is passed as the hit
                // direction. DealFrost replaces it with the caster's facing when the two positions
                // coincide.
                Vector3 dir = target.transform.position - player.transform.position;
                DealFrost(player, target, damage, dir);
            }
            LNE_RaceVfxKit.ShockRing(player.transform.position, radius, LNE_RaceVfxKit.IceBody, 0.6f);

            float duration = GetShieldDuration(tier);
            // The armor is applied after the burst damage, so it does not depend on whether
            // anything was hit.
            StartIceArmor(player, GetShieldHealth(tier), duration);
            PlayAbilityAnimation(player, ShieldClipNames, LNE_RaceServerConfig.NiflbornShieldAnimationSpeed, -1f);
            // The duration is formatted with the invariant culture, so the payload always uses a
            // dot as the decimal separator. For example, 105 s becomes "H|105".
            Broadcast(player, "H|" + duration.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void StartIceArmor(Player player, float reserve, float duration)
        {
            // A recast replaces the running armor: the old visual and status go first, quietly,
            // and the new armor starts with a full reserve.
            EndIceArmor(player, true);
            // EndsAt is absolute, so UpdateLocal only compares it with Time.time.
            var armor = new IceArmor { Reserve = reserve, EndsAt = Time.time + duration };
            armor.Visual = SpawnShieldVisual(player, duration);

            SEMan seman = player.GetSEMan();
            if (seman != null)
            {
                SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
                status.name = IceArmorEffectName;
                status.m_name = T("Armadura de Hielo", "Ice Armor");
                status.m_ttl = duration;
                // A negative modifier slows movement; the default of -0.12 means 12% slower while
                // the armor lasts.
                status.m_speedModifier = Value(LNE_RaceServerConfig.NiflbornShieldMovementPenalty, -0.12f);
                status.m_icon = LNE_EmbeddedIconLoader.LoadSprite(IconFileName);
                // If the player has no SEMan, the armor still works without a status, and
                // EndIceArmor then skips the status removal.
                armor.Status = seman.AddStatusEffect(status, true);
            }
            Armors[player] = armor;
        }

        private static void EndIceArmor(Player player, bool quiet)
        {
            if (player == null || !Armors.TryGetValue(player, out IceArmor armor)) return;
            // The entry is removed before anything else, so HasIceArmor is false from here on.
            Armors.Remove(player);
            if (armor.Visual != null) UnityEngine.Object.Destroy(armor.Visual);
            if (armor.Status != null) player.GetSEMan()?.RemoveStatusEffect(armor.Status, true);
            // Quiet endings cover replacement, death, leaving the lineage, Thaw and player
            // destruction. Only expiry and a reserve broken by a hit show the message.
            if (!quiet) Center(player, T("La Armadura de Hielo se ha roto.", "Ice Armor has shattered."));
        }

        /// <summary>
        /// The orbiting crystals (also shown for a remote Niflborn): an orbit root that turns, a
        /// timer that removes it, and the bone crystals of the Ice Armor effect.
        /// </summary>
        private static GameObject SpawnShieldVisual(Player player, float duration)
        {
            GameObject root = new GameObject("LNE_NiflbornIceArmor");
            root.transform.SetParent(player.transform, false);
            // Orbit centre about chest height above the player's root.
            root.transform.localPosition = Vector3.up * 1.1f;
            Material material = LNE_RaceVfxKit.Mat(LNE_RaceVfxKit.Glow(), true);
            // Six crystals, 60 degrees apart on a circle of radius 0.9 around the orbit root.
            for (int i = 0; i < 6; i++)
            {
                MeshRenderer crystal = LNE_RaceVfxKit.NewCrystal("OrbitCrystal" + i, root.transform, material, LNE_RaceVfxKit.IceBody, 0.18f, null);
                float angle = i * 60f * Mathf.Deg2Rad;
                crystal.transform.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.9f;
            }
            root.AddComponent<LNE_NiflbornOrbitVisual>().Initialize(68f);

            LNE_VfxIceArmor body = root.AddComponent<LNE_VfxIceArmor>();
            foreach (HumanBodyBones bone in new[] { HumanBodyBones.Chest, HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder })
            {
                // Bones that FindBone cannot find are skipped, so a rig without them just shows
                // fewer crystals.
                Transform t = LNE_RaceVfxKit.FindBone(player.transform, bone);
                if (t != null) body.Add(root.transform, material, t, t.position, t.position - player.transform.position - Vector3.up, 0.14f);
            }
            // The visual carries its own lifetime, so it is removed after the armor's duration
            // even if EndIceArmor never runs.
            root.AddComponent<LNE_NiflbornTimedVisual>().Initialize(duration, null);
            return root;
        }

        // ---------------------------------------------------------------- Breath of Winter

        private static void TryStartBreath(Player player)
        {
            // The unlock is checked against the boss tier itself, not against the reward tier used
            // for scaling.
            if (GetBossTierForCompendium(player) < BreathUnlockTier)
            {
                Center(player, T("El Aliento del Invierno se desbloquea al derrotar a El Anciano.", "Breath of Winter unlocks after defeating The Elder."));
                return;
            }
            // Any frost above zero is enough to start; the channel then drains it.
            if (GetFrostForCompendium(player) <= 0f)
            {
                Center(player, T("Escarcha insuficiente.", "Not enough Frost."));
                return;
            }
            _channeling = true;
            // Set to the current time so that ChannelBreath fires the first pulse on this same
            // frame.
            _nextPulse = Time.time;
            // Zero makes the first "B" broadcast go out on the first channel frame.
            _nextRemoteBreath = 0f;
            _breathTrail = new GameObject("LNE_NiflbornBreathTrail");
            _breathTrail.transform.SetParent(player.transform, false);
            _breathTrail.transform.localPosition = Vector3.up * 1.5f;
            // The trail is given the same range that BreathPulse uses for its targets.
            _breathTrail.AddComponent<LNE_VfxFrostTrail>().Reach = GetBreathRange();
            PlayAbilityAnimation(player, BreathClipNames, LNE_RaceServerConfig.NiflbornBreathAnimationSpeed, 0.5f);
        }

        /// <summary>Drains the cost each frame and pulses the cone; an empty core ends the channel in Thaw.</summary>
        private static void ChannelBreath(Player player, float dt)
        {
            // The unclamped value is kept so that the empty-core check below still sees a drain
            // past zero. Only the stored frost is clamped.
            float frost = GetFrostForCompendium(player) - GetBreathCostPerSecond(player) * dt;
            Frost[player] = Mathf.Max(0f, frost);

            if (Time.time >= _nextRemoteBreath)
            {
                _nextRemoteBreath = Time.time + RemoteBreathRepeat;
                Broadcast(player, "B");
            }

            float interval = Mathf.Max(0.05f, Value(LNE_RaceServerConfig.NiflbornBreathPulseInterval, 0.35f));
            // Several pulses can fire in one long frame. For example, with a 0.35 s interval and a
            // frame 0.8 s past the scheduled pulse, three pulses fire and the schedule stays 0.35
            // s apart. The 0.05 s floor on the interval keeps this loop short.
            while (Time.time >= _nextPulse)
            {
                _nextPulse += interval;
                BreathPulse(player);
            }

            // A pulse still lands on the frame the core runs dry, before the channel ends.
            if (frost <= 0f)
            {
                StopBreath(player);
                StartThaw(player);
            }
        }

        private static void BreathPulse(Player player)
        {
            float range = GetBreathRange();
            float damage = GetBreathDamagePerPulse(player, GetBossTierForCompendium(player));
            // Pulses are aimed from the player's feet position and current facing, so turning
            // while channeling sweeps the cone.
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            // The facing is flattened, so looking up or down does not tilt the cone. A purely
            // vertical facing falls back to world forward.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            var targets = new List<Character>();
            Character.GetCharactersInRange(origin, range, targets);
            foreach (Character target in targets)
            {
                if (!CanDamage(player, target)) continue;
                Vector3 dir = target.transform.position - origin;
                dir.y = 0f;
                // A target almost straight above or below has no horizontal direction. It skips
                // the angle test and is always hit when in range.
                if (dir.sqrMagnitude > 0.0001f && Vector3.Angle(forward, dir) > BreathHalfAngle) continue;
                DealFrost(player, target, damage, dir);
            }
        }

        private static void StopBreath(Player player)
        {
            // The early return lets UpdateLocal call this on every frame the key is up without
            // repeating the cleanup.
            if (!_channeling) return;
            _channeling = false;
            if (_breathTrail != null) UnityEngine.Object.Destroy(_breathTrail);
            _breathTrail = null;
            // Cancels the breath clip that PlayAbilityAnimation started, if the animation
            // component exists.
            player?.GetComponent<LNE_NiflbornAbilityAnimationPlayer>()?.StopPlayback();
        }

        /// <summary>The depleted core thaws: the Ice Armor is lost and no frost forms until it ends.</summary>
        private static void StartThaw(Player player)
        {
            // The Thaw length depends on the boss tier at the moment the core runs dry.
            float duration = GetThawDuration(GetBossTierForCompendium(player));
            ThawUntil[player] = Time.time + duration;
            // Thaw takes the Ice Armor without the shatter message, because the Thaw message below
            // replaces it.
            EndIceArmor(player, true);
            Center(player, T("Deshielo: tu núcleo se ha agotado durante ", "Thaw: your core is depleted for ") + duration.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
        }

        // ---------------------------------------------------------------- shared helpers

        private static void DealFrost(Player attacker, Character target, float damage, Vector3 dir)
        {
            var hit = new HitData();
            // The damage is pure frost; any resistance and the game's usual damage handling apply
            // inside target.Damage.
            hit.m_damage.m_frost = damage;
            hit.m_point = target.GetCenterPoint();
            // Falls back to the attacker's facing when the target stands at the same spot, so the
            // hit never carries a zero direction.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : attacker.transform.forward;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // The player is recorded as the attacker, so the game treats the hit as the player's.
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static bool CanDamage(Player attacker, Character target)
        {
            if (attacker == null || target == null || target == attacker || target.IsDead()) return false;
            Player targetPlayer = target as Player;
            // Players are hit only when both have PvP on.
            return targetPlayer == null || (attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled());
        }

        private static void PlayAbilityAnimation(Player player, string[] clipNames, ConfigEntry<float> speed, float holdFraction)
        {
            // A missing enable entry means animations are on.
            if (LNE_RaceServerConfig.NiflbornAbilityAnimationsEnabled != null && !LNE_RaceServerConfig.NiflbornAbilityAnimationsEnabled.Value) return;
            Animator animator = LNE_RaceOneShotAnimation.FindAnimator(player);
            AnimationClip clip = LNE_RaceOneShotAnimation.FindClip(clipNames);
            if (animator == null || clip == null) return;
            LNE_NiflbornAbilityAnimationPlayer animation = player.GetComponent<LNE_NiflbornAbilityAnimationPlayer>() ?? player.gameObject.AddComponent<LNE_NiflbornAbilityAnimationPlayer>();
            // A non-negative fraction becomes seconds of the clip's length, so 0.5 of a 2 s clip
            // gives 1 s. A negative fraction passes -1. An existing animation component on the
            // player is reused.
            animation.Play(animator, clip, Value(speed, 1f), holdFraction >= 0f ? clip.length * holdFraction : -1f);
        }

        private static void EnsureNetworkRelay(Player player)
        {
            if (player == null) return;
            // Called from both Awake and OnSpawned. Reusing an existing component avoids duplicate
            // relays, while Initialize still runs each time.
            LNE_NiflbornPermafrostNetworkRelay relay = player.GetComponent<LNE_NiflbornPermafrostNetworkRelay>() ?? player.gameObject.AddComponent<LNE_NiflbornPermafrostNetworkRelay>();
            relay.Initialize(player);
        }

        /// <summary>
        /// Does nothing when the player has no relay component.
        /// </summary>
        private static void Broadcast(Player player, string payload) => player.GetComponent<LNE_NiflbornPermafrostNetworkRelay>()?.Broadcast(payload);

        /// <summary>
        /// IsDown checks the whole configured shortcut, while ShortcutHeld below checks only its
        /// main key, so releasing a modifier does not end the channel.
        /// </summary>
        private static bool ShortcutDown(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback) => entry != null ? entry.Value.IsDown() : Input.GetKeyDown(fallback);

        private static bool ShortcutHeld(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            KeyCode key = entry != null ? entry.Value.MainKey : fallback;
            return key != KeyCode.None && Input.GetKey(key);
        }

        private static string ShortcutLabel(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            KeyCode key = entry != null ? entry.Value.MainKey : fallback;
            // A shortcut cleared to None shows as "-" on the HUD.
            return key == KeyCode.None ? "-" : key.ToString();
        }

        private static bool GameplayInputBlocked()
        {
            // Each check has its own try, so a failing check neither blocks input nor skips the
            // checks after it.
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible() || Menu.IsVisible()) return true; } catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; } catch { }
            return false;
        }

        private static bool IsSpanish() => Localization.instance != null && string.Equals(Localization.instance.GetSelectedLanguage(), "Spanish", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Used for both messages and HUD labels. The English text passes through
        /// LNE_Localization.English, and Spanish is returned as written.
        /// </summary>
        private static string T(string spanish, string english) => IsSpanish() ? spanish : LNE_Localization.English(english);

        private static void Center(Player player, string message)
        {
            // Only the local player sees messages, so calls for remote players do nothing.
            if (player != null && ReferenceEquals(player, Player.m_localPlayer)) player.Message(MessageHud.MessageType.Center, message);
        }

        // ---------------------------------------------------------------- HUD

        private static void UpdateHud(Player player, bool enabled)
        {
            // A missing HUD entry means the HUD is shown.
            bool show = enabled && !player.IsDead() && (LNE_RaceServerConfig.NiflbornAbilityHudEnabled == null || LNE_RaceServerConfig.NiflbornAbilityHudEnabled.Value);
            if (!show)
            {
                if (_hudRoot != null && _hudRoot.activeSelf) _hudRoot.SetActive(false);
                return;
            }
            EnsureHud();
            if (_hudRoot == null) return;
            if (!_hudRoot.activeSelf) _hudRoot.SetActive(true);
            // Unscaled time keeps the refresh going when the game's time scale is zero.
            if (Time.unscaledTime < _nextHudRefresh) return;
            _nextHudRefresh = Time.unscaledTime + 0.2f;

            _hudFrostText.text = T("Escarcha ", "Frost ") + GetFrostForCompendium(player).ToString("0", CultureInfo.InvariantCulture) + "/100"
                + (IsThawed(player) ? T(" · Deshielo", " · Thaw") : "");
            // A cooldown still running takes precedence. Otherwise the row shows the armor's
            // remaining reserve, or "OK" when no armor is active.
            int heartLeft = HeartReadyAt.TryGetValue(player, out float readyAt) ? Mathf.Max(0, Mathf.CeilToInt(readyAt - Time.time)) : 0;
            _hudHeartText.text = ShortcutLabel(LNE_RaceServerConfig.NiflbornHeartKey, HeartFallbackKey) + " " + (heartLeft > 0 ? heartLeft + "s" : HasIceArmor(player) ? GetIceArmorReserve(player).ToString("0", CultureInfo.InvariantCulture) : "OK");
            // The breath row shows "-" while locked, "..." while channeling, and "OK" otherwise.
            _hudBreathText.text = ShortcutLabel(LNE_RaceServerConfig.NiflbornBreathKey, BreathFallbackKey) + " " + (GetBossTierForCompendium(player) < BreathUnlockTier ? "-" : _channeling ? "..." : "OK");
        }

        private static void EnsureHud()
        {
            // Under the game's HUD as a direct LNE_* child, so the movable layout picks it up.
            if (_hudRoot != null || Hud.instance == null) return;
            _hudRoot = new GameObject("LNE_NiflbornPermafrostHUD");
            _hudRoot.transform.SetParent(Hud.instance.transform, false);
            RectTransform root = _hudRoot.AddComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(160f, 66f);
            // Anchored to the bottom-left corner of the HUD, 135 by 88 units in, with a 160 by 66
            // box.
            root.anchoredPosition = new Vector2(135f, 88f);
            Image icon = _hudRoot.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.sprite = LNE_EmbeddedIconLoader.LoadSprite(IconFileName);
            // A faint tint of the lineage icon behind the text rows.
            icon.color = new Color(0.62f, 0.85f, 1f, 0.35f);
            _hudFrostText = HudText("Frost", 0);
            _hudHeartText = HudText("Heart", 1);
            _hudBreathText = HudText("Breath", 2);
            // Created hidden; UpdateHud activates it on the same frame it is built.
            _hudRoot.SetActive(false);
        }

        private static Text HudText(string name, int row)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_hudRoot.transform, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            // Splits the box into three equal rows, top to bottom. Row 0 spans heights 2/3 to 1,
            // and row 2 spans 0 to 1/3.
            rect.anchorMin = new Vector2(0f, 1f - (row + 1) / 3f);
            rect.anchorMax = new Vector2(1f, 1f - row / 3f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Text text = go.AddComponent<Text>();
            text.raycastTarget = false;
            text.alignment = TextAnchor.MiddleLeft;
            text.font = UnityEngine.Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 12;
            text.fontStyle = FontStyle.Bold;
            text.color = Color.white;
            return text;
        }

        // ---------------------------------------------------------------- patches

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Relays are attached to every player, not only the local one or Niflborn ones.
            /// </summary>
            private static void Postfix(Player __instance) => EnsureNetworkRelay(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnedPatch
        {
            private static void Postfix(Player __instance) => EnsureNetworkRelay(__instance);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's frame drives the abilities. Remote players keep no
                // channel of their own here.
                if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                UpdateLocal(__instance, Time.deltaTime);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerDestroyPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                // The shared channel state belongs to the local player only, so StopBreath runs
                // only for that player.
                if (ReferenceEquals(__instance, Player.m_localPlayer)) StopBreath(__instance);
                // Clearing every per-player entry keeps the dictionaries from holding destroyed
                // players.
                EndIceArmor(__instance, true);
                Frost.Remove(__instance);
                HeartReadyAt.Remove(__instance);
                ThawUntil.Remove(__instance);
                ScheduledBreath.Remove(__instance);
            }
        }

        /// <summary>
        /// On the owner's side: Thaw makes hits 15% stronger; Ice Armor takes the whole hit, its
        /// reserve drained by the hit less the damage reduction. Only what the reserve cannot pay
        /// passes on, and the armor shatters.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CharacterDamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player player = __instance as Player;
                if (player == null || hit == null || player.IsDead()) return;
                // The Thaw multiplier is applied before the armor reads the total, so the armor
                // pays for the stronger hit.
                if (IsThawed(player)) hit.ApplyModifier(ThawDamageTaken);
                if (!Armors.TryGetValue(player, out IceArmor armor)) return;
                float total = hit.GetTotalDamage();
                if (total <= 0f) return;
                // The reserve pays only the part the reduction does not remove. For example, with
                // a reduction of 0.25, a 100 damage hit drains 75, and a reserve of 120 drops to
                // 45 while the hit is zeroed.
                float keep = 1f - GetShieldDamageReduction(player);
                float drain = total * keep;
                if (drain < armor.Reserve)
                {
                    armor.Reserve -= drain;
                    hit.ApplyModifier(0f);
                    return;
                }
                // The unpaid reserve units are converted back into raw damage. Continuing the
                // example, a second 100 damage hit drains 75 against 45, so (75 - 45) / 0.75 = 40
                // passes and the hit is scaled by 0.4.
                float passed = (drain - armor.Reserve) / keep;
                armor.Reserve = 0f;
                hit.ApplyModifier(passed / total);
                EndIceArmor(player, false);
            }
        }
    }
}
