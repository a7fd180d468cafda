/*
 * Lets a player holding either of two race status effects spend stamina on a key press to release
 * a delayed area blunt hit on nearby hostiles, followed by a possible stun. IsTauren gates both
 * the key handling and boss-kill credit. EnsureController gives each player one
 * LNE_TaurenStompController, which stores the cooldown and a pending impact time between frames.
 * Damage, stamina cost and stun values come from per-stage config arrays, indexed by the boss tier
 * clamped to 0..8. Config entries read through Value fall back to built-in defaults when they are
 * null.
 */
using System;
using UnityEngine;

namespace ObleTo.Systems
{
    // Tauren War Stomp: on its key, after a short wind-up, a blunt shock hits every hostile
    // around the Tauren, knocks it back and may stun it. Damage, stamina cost and stun grow with
    // the Tauren's own boss progression.
    internal static class LNE_TaurenStompAbilitySystem
    {
        private static readonly int TaurenEffectHash = "SE_RaceTauren".GetStableHashCode();
        private static readonly int MinotaurEffectHash = "SE_RaceMinotaur".GetStableHashCode();

        /// <summary>
        /// A null player, or one with no status-effect manager, counts as not a Tauren. Either of
        /// the two hashed effects is enough.
        /// </summary>
        internal static bool IsTauren(Player player)
        {
            SEMan seman = player != null ? player.GetSEMan() : null;
            return seman != null && (seman.HaveStatusEffect(TaurenEffectHash) || seman.HaveStatusEffect(MinotaurEffectHash));
        }

        /// <summary>Idempotent: a player keeps one controller.</summary>
        internal static void EnsureController(Player player)
        {
            // Patches call this from both Player.Awake and Player.OnSpawned, so the null check
            // keeps a second component from being added.
            if (player != null && player.GetComponent<LNE_TaurenStompController>() == null)
                player.gameObject.AddComponent<LNE_TaurenStompController>();
        }

        /// <summary>
        /// A null player is treated as tier 0.
        /// </summary>
        internal static int GetTaurenBossTier(Player player) => player != null ? LNE_BossProgressionCreditSystem.RaceBossTier(player, "Tauren") : 0;

        /// <summary>A boss killed near the living local Tauren credits its stage.</summary>
        internal static void TryRecordTaurenBossProgress(Character killed)
        {
            Player player = Player.m_localPlayer;
            // Credit is only given when the local player is a Tauren at the moment the boss dies.
            // The killer and the distance are not checked here.
            if (killed != null && killed.IsBoss() && player != null && IsTauren(player)) LNE_BossProgressionCreditSystem.CreditLocal(killed);
        }

        internal static float GetStompDamage(Player player)
        {
            int tier = Mathf.Clamp(GetTaurenBossTier(player), 0, 8);
            // The stage value is multiplied by the Clubs skill multiplier. The damage is read once
            // per impact, not per target.
            return Tier(LNE_RaceServerConfig.TaurenStompDamageByTier, tier) * LNE_RaceProgression.SkillMultiplier(player, Skills.SkillType.Clubs);
        }

        internal static float GetStompStaminaCost(Player player) => Tier(LNE_RaceServerConfig.TaurenStompStaminaCostByTier, Mathf.Clamp(GetTaurenBossTier(player), 0, 8));

        internal static float GetProgressiveStunChance(Player attacker, bool vsPlayer)
        {
            float chance = Tier(LNE_RaceServerConfig.TaurenStunChanceByTier, Mathf.Clamp(GetTaurenBossTier(attacker), 0, 8));
            // The PvP cap only applies when vsPlayer is true. For example, a stage chance of 0.5
            // against a player with the 0.2 default cap gives 0.2.
            return vsPlayer ? Mathf.Min(chance, GetPvpStunChanceCap()) : chance;
        }

        internal static float GetProgressiveStunDuration(Player attacker, bool vsPlayer)
        {
            float duration = Tier(LNE_RaceServerConfig.TaurenStunDurationByTier, Mathf.Clamp(GetTaurenBossTier(attacker), 0, 8));
            return vsPlayer ? Mathf.Min(duration, GetPvpStunDurationCap()) : duration;
        }

        internal static float GetStompPlayerDamageMultiplier() => Value(LNE_RaceServerConfig.TaurenStompPlayerDamageMultiplier, 1f);
        internal static float GetPvpStunChanceCap() => Value(LNE_RaceServerConfig.TaurenPvpStunChanceCap, 0.2f);
        internal static float GetPvpStunDurationCap() => Value(LNE_RaceServerConfig.TaurenPvpStunDurationCap, 1.25f);
        /// <summary>
        /// A null entry counts as true, so bosses can be stunned unless the setting explicitly
        /// turns it off.
        /// </summary>
        internal static bool GetStunAffectsBosses() => LNE_RaceServerConfig.TaurenStunAffectsBosses == null || LNE_RaceServerConfig.TaurenStunAffectsBosses.Value;

        // The per-stage values LNE_RaceServerConfig binds (nine stages).
        private static float Tier(BepInEx.Configuration.ConfigEntry<float>[] entries, int tier) => entries[tier].Value;

        /// <summary>
        /// A null entry returns the fallback, so every tunable below has a working default.
        /// </summary>
        private static float Value(BepInEx.Configuration.ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;

        internal sealed class LNE_TaurenStompController : MonoBehaviour
        {
            /// <summary>
            /// This is the Player on the same GameObject, cached in Awake. Update ignores every
            /// instance except the local player's.
            /// </summary>
            private Player _player;
            /// <summary>
            /// This is a Time.time stamp. It is set when the stomp is cast, not when it lands, so
            /// the wind-up counts toward the cooldown.
            /// </summary>
            private float _cooldownUntil;
            /// <summary>
            /// A value below zero means no stomp is winding up. A value of zero or more is the
            /// Time.time at which Impact fires.
            /// </summary>
            private float _impactAt = -1f;

            private void Awake() => _player = GetComponent<Player>();

            private void Update()
            {
                if (_player == null || _player != Player.m_localPlayer || _player.IsDead()) return;
                // While an impact is pending, the method returns before reading the key, so a
                // second stomp cannot be queued during the wind-up.
                if (_impactAt >= 0f)
                {
                    if (Time.time >= _impactAt) Impact();
                    return;
                }
                if (LNE_RaceServerConfig.TaurenStompEnabled != null && !LNE_RaceServerConfig.TaurenStompEnabled.Value) return;
                KeyboardShortcut key = LNE_RaceServerConfig.TaurenStompKey != null ? LNE_RaceServerConfig.TaurenStompKey.Value : new KeyboardShortcut(KeyCode.V);
                // Key presses are ignored while chat has focus, so typing the key in chat does not
                // stomp.
                if (!key.IsDown() || !IsTauren(_player) || Chat.instance != null && Chat.instance.HasFocus()) return;
                if (Time.time < _cooldownUntil)
                {
                    // The remaining time is rounded up, so 0.2 s left shows as 1 s.
                    _player.Message(MessageHud.MessageType.TopLeft, LNE_Localization.Format($"Stomp ready in {Mathf.CeilToInt(_cooldownUntil - Time.time)} s"));
                    return;
                }
                float cost = GetStompStaminaCost(_player);
                if (!_player.HaveStamina(cost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    return;
                }
                // Stamina and cooldown are spent now. Cancelling the wind-up later does not give
                // them back.
                _player.UseStamina(cost);
                _cooldownUntil = Time.time + Mathf.Max(0.1f, Value(LNE_RaceServerConfig.TaurenStompCooldown, 30f));
                // The wind-up is the hit delay divided by the animation speed. With the defaults,
                // 0.85 / 0.75 gives about 1.13 s. The speed floor of 0.25 caps the wait at four
                // times the delay.
                _impactAt = Time.time + Mathf.Max(0f, Value(LNE_RaceServerConfig.TaurenStompHitDelay, 0.85f)) / Mathf.Max(0.25f, Value(LNE_RaceServerConfig.TaurenStompAnimationSpeed, 0.75f));
            }

            /// <summary>
            /// Hits every living hostile in the radius once. Players only take part when both
            /// sides have PvP on.
            /// </summary>
            private void Impact()
            {
                // The pending flag is cleared first, so the stomp can fire only once.
                _impactAt = -1f;
                Vector3 center = _player.transform.position;
                float radius = Mathf.Max(0.1f, Value(LNE_RaceServerConfig.TaurenStompRadius, 5f));
                float damage = GetStompDamage(_player);
                // The loop walks an array copy, so it works on a fixed list even if a hit changes
                // the live character list.
                foreach (Character target in Character.GetAllCharacters().ToArray())
                {
                    if (target == null || target == _player || target.IsDead()) continue;
                    Vector3 offset = target.transform.position - center;
                    // The range check uses full 3D distance, so height differences count against
                    // the radius.
                    if (offset.magnitude > radius) continue;
                    Player targetPlayer = target as Player;
                    // Another player is hit only when both sides have PvP on. A non-player is hit
                    // only when BaseAI.IsEnemy says so.
                    if (targetPlayer != null ? !_player.IsPVPEnabled() || !targetPlayer.IsPVPEnabled() : !BaseAI.IsEnemy(_player, target)) continue;
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = damage * (targetPlayer != null ? GetStompPlayerDamageMultiplier() : 1f);
                    hit.m_point = target.GetCenterPoint();
                    // A target standing almost exactly on the Tauren has no usable offset, so it
                    // is pushed along the Tauren's facing instead.
                    hit.m_dir = offset.sqrMagnitude > 0.001f ? offset.normalized : transform.forward;
                    hit.m_pushForce = Value(LNE_RaceServerConfig.TaurenStompKnockback, 80f);
                    hit.m_staggerMultiplier = Value(LNE_RaceServerConfig.TaurenStompStaggerMultiplier, 1.5f);
                    hit.m_skill = Skills.SkillType.Clubs;
                    hit.SetAttacker(_player);
                    target.Damage(hit);
                    // The stun attempt comes after the damage, even on a target the hit may have
                    // killed. Bosses are skipped only when the boss setting is off.
                    if (!target.IsBoss() || GetStunAffectsBosses()) LNE_TaurenStunStatusEffect.TryApply(_player, target);
                }
            }

            /// <summary>Drops a stomp still winding up. Safe to call more than once.</summary>
            internal void CleanupFromExternalPatch(string reason)
            {
                // The log line is written only when a wind-up was actually dropped. Resetting the
                // field again is harmless.
                if (_impactAt >= 0f) LNE_Logger.Debug("[LNE Tauren] Stomp cancelled: " + reason);
                _impactAt = -1f;
            }
        }
    }
}
