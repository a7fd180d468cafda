/*
 * Implements a timed stun that a Tauren attacker can put on a character. TryApply rolls a chance
 * and either stuns locally or, for another client's player, routes an RPC to that player's owner
 * and also records the stun on this client. The stun is held as an end time per Character in
 * StunnedUntil, not as a game status effect; IsStunned reads that timer and, as a side effect,
 * clears dead, destroyed or expired entries. While a character is stunned, Harmony prefixes block
 * its attacks, blocks and jumps, and a postfix forces its movement speed to zero. The visuals are
 * a looping clip played through a PlayableGraph on the character's Animator plus a VFX follower
 * component; RemoveStun tears down the timer, animation and runtime controller on expiry, death,
 * spawn or the throttled sweep in the local player's Update.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ObleTo.Systems
{
    [HarmonyPatch]
    internal static class LNE_TaurenStunStatusEffect
    {
        /// <summary>
        /// These names are shared by the icon, asset bundle and VFX lookups below.
        /// StunVfxAssetBundleName and StunVfxAssetFolder are passed to RegisterAssetBundle for both
        /// the VFX prefab and the animation clip.
        /// </summary>
        internal const string StatusEffectName = "SE_LNE_TaurenStun";
        internal const string StunIconFileName = "stump.png";
        internal const string StunVfxAssetBundleName = "obleto";
        internal const string StunVfxAssetFolder = "assets";
        internal const string StunVfxPrefabName = "LNE_VFX_Stun";
        internal const string StunVfxIconChildName = "icon";

        // Interruptor para apagar TODO el sistema de stun.
        // Existe para probar si el crash al morir/respawnear proviene del stun/Tauren Stomp.
        // Activo: no hay RPC, no hay timers, los Harmony patches locales no hacen nada, no muta personajes y el Tauren Stomp
        // no aplica/refresca stun. Si el respawn deja de crashear con esto activo, el problema está en esta cadena.
        internal static readonly bool HardDisabledForRespawnTest = false;

        /// <summary>
        /// Stable hash of the same text as StatusEffectName. RemoveLegacyStatusEffect uses it to
        /// find and strip a status effect with that name, because the stun itself is tracked only
        /// in the dictionaries below.
        /// </summary>
        private static readonly int StunHash = "SE_LNE_TaurenStun".GetStableHashCode();

        // Timers por Character, no por status effect.
        private static readonly Dictionary<Character, float> StunnedUntil = new Dictionary<Character, float>();

        // Estado de animación activa por Character.
        // Esto evita que PlayStunLoopAnimation detenga y vuelva a empezar cada frame.
        private static readonly Dictionary<Character, StunAnimationState> ActiveStunAnimations = new Dictionary<Character, StunAnimationState>();

        // Utilidades de depuración para el crash Tauren Stun durante muerte/respawn.
        // Se conserva el comportamiento funcional; estos logs solo se emiten si GetDiagnosticLogsEnabled devuelve true.
        private static readonly Dictionary<Character, int> ActiveStunDiagIds = new Dictionary<Character, int>();
        /// <summary>
        /// Holds the diagId values whose zero-speed override has already been logged. This lets
        /// LogSpeedPatchOnce write once per stun even though the speed postfix runs repeatedly.
        /// RemoveStun drops the id again.
        /// </summary>
        private static readonly HashSet<int> LoggedSpeedPatchIds = new HashSet<int>();
        /// <summary>
        /// Reflection handles for private fields. Either handle can be null if the field is not
        /// found, and GetCharacterFromSEMan and GetZNetView check for that before use.
        /// </summary>
        private static readonly FieldInfo SEManCharacterField = AccessTools.Field(typeof(SEMan), "m_character");
        private static readonly FieldInfo CharacterNViewField = AccessTools.Field(typeof(Character), "m_nview");
        /// <summary>
        /// Starts at 1 so that 0 can mean "no active id" in GetActiveDiagId.
        /// </summary>
        private static int _nextStunDiagId = 1;

        /// <summary>
        /// Cached clip. After a failed lookup, _nextClipSearchTime is the Time.time before which
        /// GetStunLoopClip will not search again.
        /// </summary>
        private static AnimationClip _stunLoopClip;
        private static float _nextClipSearchTime;

        // El AssetBundle del clip se consulta una sola vez.
        private static bool _searchedStunLoopClipAssetBundle;
        /// <summary>
        /// Set after the first missing-clip warning, so that warning is printed only once.
        /// </summary>
        private static bool _loggedMissingStunLoopClip;
        private static Sprite _stunIcon;
        private static GameObject _stunVfxPrefab;

        // El prefab VFX se busca una sola vez y se cachea.
        private static bool _searchedStunVfxPrefab;
        /// <summary>
        /// Set after the first missing-prefab warning, so that warning is printed only once.
        /// </summary>
        private static bool _loggedMissingStunVfx;
        private const string StunAnimationClipName = "LNE_StunnedLoop";

        /// <summary>
        /// True once the handler is registered with ZRoutedRpc.instance. The RPC name must be the
        /// same on the sending and the receiving client.
        /// </summary>
        private static bool _rpcRegistered;
        private const string RpcApplyPlayerStun = "LNE_TaurenStun_ApplyPlayerStun";

        // Cleanup tolerante a personajes destruidos en respawn.
        // Se usa muerte, spawn y tick global.
        private static float _nextGlobalCleanupTime;
        /// <summary>
        /// Seconds between global cleanup passes. For example, a pass at Time.time 3.00 sets the
        /// next allowed pass to 3.25.
        /// </summary>
        private const float GlobalCleanupInterval = 0.25f;

        /// <summary>
        /// Holds what is needed to undo a running stun animation: the graph to destroy, the
        /// Animator it drives, and the culling mode and speed to restore. A re-stun can push
        /// EndTime later without rebuilding the graph.
        /// </summary>
        private sealed class StunAnimationState
        {
            public PlayableGraph Graph;
            public Animator Animator;
            public AnimatorCullingMode OriginalCullingMode;
            public float OriginalSpeed;
            public float EndTime;
        }

        /// <summary>
        /// The ObjectDB argument is only used in the log line. This loads the icon into its cache
        /// and tries to register the RPC. If ZRoutedRpc does not exist yet, registration is tried
        /// again when sending and on Player.OnSpawned.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            if (HardDisabledForRespawnTest)
            {
                LNE_Logger.Debug("[LNE Tauren Stun] Sistema de stun apagado por prueba de respawn.");
                return;
            }

            GetStunIcon();
            RegisterRpcIfNeeded();
            LogDiag("REGISTER objectDB=" + (db != null ? "ok" : "null") + " rpcRegistered=" + _rpcRegistered.ToString());
        }

        /// <summary>
        /// Returns true when a stun was started or extended. The checks run in this order: nulls,
        /// dead target, server toggle, then, for player targets, the affects-players toggle and
        /// both players' PvP flags. Chance and duration come from the attacker's Tauren Stomp
        /// progression; affectingPlayer tells that progression whether the target is a player.
        /// </summary>
        internal static bool TryApply(Player attacker, Character target)
        {
            if (HardDisabledForRespawnTest) return false;

            int diagId = NextDiagId();
            LogDiag("TRY_APPLY id=" + diagId.ToString() + " attacker=" + DescribeCharacter(attacker) + " target=" + DescribeCharacter(target) + " enabled=" + GetEnabled().ToString() + " affectsPlayers=" + GetAffectsPlayers().ToString());

            if (attacker == null || target == null)
            {
                LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=null");
                return false;
            }

            if (target.IsDead())
            {
                LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=target_dead target=" + DescribeCharacter(target));
                return false;
            }

            if (!GetEnabled())
            {
                LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=disabled");
                return false;
            }

            Player targetPlayer = target as Player;

            if (targetPlayer != null)
            {
                if (!GetAffectsPlayers())
                {
                    LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=affects_players_false target=" + DescribeCharacter(target));
                    return false;
                }

                try
                {
                    // Any exception from the PvP checks is treated as a refusal.
                    if (!attacker.IsPVPEnabled() || !targetPlayer.IsPVPEnabled())
                    {
                        LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=pvp_disabled attackerPvp=" + attacker.IsPVPEnabled().ToString() + " targetPvp=" + targetPlayer.IsPVPEnabled().ToString());
                        return false;
                    }
                }
                catch
                {
                    LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=pvp_check_exception");
                    return false;
                }
            }

            bool affectingPlayer = targetPlayer != null;
            float stunChance = Mathf.Clamp01(LNE_TaurenStompAbilitySystem.GetProgressiveStunChance(attacker, affectingPlayer));
            float roll = Random.value;
            LogDiag("TRY_APPLY_ROLL id=" + diagId.ToString() + " chance=" + stunChance.ToString("0.###") + " roll=" + roll.ToString("0.###"));

            // Random.value can return exactly 0, so the explicit chance <= 0 test keeps a zero
            // chance from ever landing. Example: with a chance of 0.25, a roll of 0.25 or lower
            // lands and a roll of 0.3 fails.
            if (stunChance <= 0f || roll > stunChance)
            {
                LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=chance_failed");
                return false;
            }

            float duration = LNE_TaurenStompAbilitySystem.GetProgressiveStunDuration(attacker, affectingPlayer);

            // A player other than the local one is owned by another client, so the stun is sent to
            // that owner by RPC. When the send succeeds, the stun is also recorded here so this
            // client's patches treat the target as stunned. The local player and non-player
            // targets are stunned directly.
            if (targetPlayer != null && targetPlayer != Player.m_localPlayer)
            {
                bool sent = TrySendPlayerStunRpc(targetPlayer, duration, diagId);

                if (sent)
                    ApplyLocalStun(target, duration, diagId);
                else
                    LogDiag("TRY_APPLY_ABORT id=" + diagId.ToString() + " reason=rpc_send_failed target=" + DescribeCharacter(target));

                return sent;
            }

            return ApplyLocalStun(target, duration, diagId);
        }

        /// <summary>
        /// Records or extends the per-character end time, then starts the VFX, the loop animation
        /// and the runtime controller component. Returns false only for a null or dead target.
        /// </summary>
        private static bool ApplyLocalStun(Character target, float duration, int diagId)
        {
            if (target == null || target.IsDead())
            {
                LogDiag("APPLY_LOCAL_ABORT id=" + diagId.ToString() + " reason=null_or_dead target=" + DescribeCharacter(target));
                return false;
            }

            // Cleanup defensivo: si existe un Status Effect viejo desde versiones
            // anteriores, se elimina y se usa únicamente el timer por Character.
            RemoveLegacyStatusEffect(target, "legacy_cleanup");

            // Se usa Unity Time.time para el fin del stun.
            float endTime = Time.time + Mathf.Max(0.1f, duration);

            // The 0.1 floor keeps a zero or negative duration from producing a stun that has
            // already expired. Extending never shortens a stun. At Time.time 10 with duration 2
            // and an existing end of 13, the end stays 13; with an existing end of 11, it becomes
            // 12.
            if (StunnedUntil.TryGetValue(target, out float currentEndTime))
            {
                // Si ya está stunneado, extendemos sin crear otro efecto ni reiniciar la animación.
                endTime = Mathf.Max(endTime, currentEndTime);
            }

            StunnedUntil[target] = endTime;
            ActiveStunDiagIds[target] = diagId;
            // TryGetValue leaves currentEndTime at 0 when there was no earlier stun, and the log's
            // "none" test relies on that.
            LogDiag("APPLY_LOCAL id=" + diagId.ToString() + " target=" + DescribeCharacter(target) + " duration=" + duration.ToString("0.###") + " endTime=" + endTime.ToString("0.###") + " extendedFrom=" + (currentEndTime > 0f ? currentEndTime.ToString("0.###") : "none"));

            // VFX sigue siguiendo al Character mientras dure.
            ShowWorldVfx(target, duration);

            // Animación manual por Playables. No usamos Animator.Play/CrossFade.
            PlayStunLoopAnimation(target, endTime);

            // Runtime defensivo.
            EnsureRuntimeController(target);

            LNE_Logger.Debug("[LNE Tauren Stun] Stun temporal aplicado | target=" + target.name + " | duration=" + duration.ToString("0.##"));
            return true;
        }

        /// <summary>
        /// Routes the stun to the client that owns the target's ZDO. It sends diagId and duration
        /// in the same order that Register&lt;int, float&gt; expects. If any piece is missing
        /// (network view, RPC registration, ZDO, or an owner id other than 0), it returns false
        /// without sending.
        /// </summary>
        private static bool TrySendPlayerStunRpc(Player targetPlayer, float duration, int diagId)
        {
            if (targetPlayer == null || targetPlayer.m_nview == null || !targetPlayer.m_nview.IsValid())
            {
                LogDiag("RPC_SEND_ABORT id=" + diagId.ToString() + " reason=no_nview target=" + DescribeCharacter(targetPlayer));
                return false;
            }

            if (!RegisterRpcIfNeeded())
            {
                LogDiag("RPC_SEND_ABORT id=" + diagId.ToString() + " reason=rpc_not_registered");
                return false;
            }

            ZDO zdo = targetPlayer.m_nview.GetZDO();

            if (zdo == null)
            {
                LogDiag("RPC_SEND_ABORT id=" + diagId.ToString() + " reason=no_zdo target=" + DescribeCharacter(targetPlayer));
                return false;
            }

            long owner = zdo.GetOwner();

            if (owner == 0)
            {
                LogDiag("RPC_SEND_ABORT id=" + diagId.ToString() + " reason=no_owner target=" + DescribeCharacter(targetPlayer));
                return false;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcApplyPlayerStun, diagId, duration);
            LogDiag("RPC_SEND id=" + diagId.ToString() + " owner=" + owner.ToString() + " target=" + DescribeCharacter(targetPlayer) + " | duration=" + duration.ToString("0.##"));
            return true;
        }

        /// <summary>
        /// Registers at most once. While ZRoutedRpc.instance is null it returns false and leaves
        /// the flag unset, so a later call can try again.
        /// </summary>
        private static bool RegisterRpcIfNeeded()
        {
            if (_rpcRegistered)
                return true;

            if (ZRoutedRpc.instance == null)
            {
                LogDiag("RPC_REGISTER_SKIP reason=zroutedrpc_null");
                return false;
            }

            ZRoutedRpc.instance.Register<int, float>(RpcApplyPlayerStun, RPC_ApplyPlayerStun);
            _rpcRegistered = true;
            LogDiag("RPC_REGISTERED name=" + RpcApplyPlayerStun);
            return true;
        }

        /// <summary>
        /// Runs on the receiving client and stuns that client's own local player, whoever the
        /// sender was. A missing or dead local player drops the request.
        /// </summary>
        private static void RPC_ApplyPlayerStun(long sender, int diagId, float duration)
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer == null || localPlayer.IsDead())
            {
                LogDiag("RPC_RECEIVE_ABORT id=" + diagId.ToString() + " sender=" + sender.ToString() + " reason=local_null_or_dead local=" + DescribeCharacter(localPlayer));
                return;
            }

            LogDiag("RPC_RECEIVE id=" + diagId.ToString() + " sender=" + sender.ToString() + " local=" + DescribeCharacter(localPlayer) + " duration=" + duration.ToString("0.###"));
            ApplyLocalStun(localPlayer, duration, diagId);
        }

        /// <summary>
        /// Clears one character's stun state: timer, diag id, logged speed id and animation. The
        /// (object) cast tests for a real null reference, while character == null uses Unity's
        /// overload, which is also true for a destroyed object. A destroyed character still has its
        /// dictionary entries removed, but it skips the component and status-effect calls that
        /// would touch the destroyed object.
        /// </summary>
        private static void RemoveStun(Character character, string reason = "manual")
        {
            if ((object)character == null)
                return;

            bool hadTimer = StunnedUntil.ContainsKey(character);
            bool hadAnimation = ActiveStunAnimations.ContainsKey(character);
            int diagId = GetActiveDiagId(character);
            bool destroyed = character == null;
            LogDiag("REMOVE id=" + diagId.ToString() + " reason=" + reason + " target=" + DescribeCharacter(character) + " hadTimer=" + hadTimer.ToString() + " hadAnimation=" + hadAnimation.ToString());
            StunnedUntil.Remove(character);
            ActiveStunDiagIds.Remove(character);
            if (diagId > 0) LoggedSpeedPatchIds.Remove(diagId);

            StopStunLoopAnimation(character);

            if (!destroyed)
            {
                DestroyRuntimeController(character);
                RemoveLegacyStatusEffect(character, reason);
            }
        }

        /// <summary>
        /// Sweeps every timer entry. Entries whose character is destroyed, dead, expired, or throws
        /// while being checked are removed; the others only have their animation end checked. The
        /// keys are copied first because RemoveStun changes the dictionaries during the loop.
        /// </summary>
        private static void CleanupExpiredStuns(string reason)
        {
            if (StunnedUntil.Count == 0 && ActiveStunAnimations.Count == 0)
                return;

            List<Character> expiredList = new List<Character>(StunnedUntil.Keys);

            foreach (Character character in expiredList)
            {
                if ((object)character == null)
                    continue;

                // Here character == null is Unity's destroyed-object test, because a plain null
                // reference was skipped just above.
                bool shouldRemove = character == null;

                if (!shouldRemove)
                {
                    try
                    {
                        if (character.IsDead())
                        {
                            shouldRemove = true;
                        }
                        else if (StunnedUntil.TryGetValue(character, out float endTime))
                        {
                            shouldRemove = Time.time >= endTime;
                        }
                        else
                        {
                            shouldRemove = true;
                        }
                    }
                    catch
                    {
                        shouldRemove = true;
                    }
                }

                if (shouldRemove)
                    RemoveStun(character, reason);
                else
                    UpdateStunLoopAnimation(character);
            }

            // This second pass stops any animation whose character is destroyed or no longer has a
            // timer, so no graph outlives its stun.
            List<Character> orphanAnimations = new List<Character>(ActiveStunAnimations.Keys);

            foreach (Character character in orphanAnimations)
            {
                if ((object)character == null)
                    continue;

                if (character == null || !StunnedUntil.ContainsKey(character))
                {
                    StopStunLoopAnimation(character);
                }
            }
        }

        /// <summary>
        /// Strips a status effect with the StunHash name if one is present. Exceptions from SEMan
        /// are swallowed and only logged.
        /// </summary>
        private static void RemoveLegacyStatusEffect(Character character, string reason = "legacy_cleanup")
        {
            if (character == null)
                return;

            try
            {
                SEMan seMan = character.GetSEMan();

                if (seMan != null && seMan.HaveStatusEffect(StunHash))
                {
                    seMan.RemoveStatusEffect(StunHash, true);
                    LogDiag("REMOVE_LEGACY_STATUS reason=" + reason + " target=" + DescribeCharacter(character));
                }
            }
            catch
            {
                LogDiag("REMOVE_LEGACY_STATUS_EXCEPTION reason=" + reason + " target=" + DescribeCharacter(character));
            }
        }
        /// <summary>
        /// Called from the attack, block, jump and speed patches, so it runs very often. Besides
        /// answering the question, it clears the stun of a destroyed, dead or expired character and
        /// strips any matching status effect. Callers therefore get current state without a
        /// separate cleanup.
        /// </summary>
        internal static bool IsStunned(Character character)
        {
            if (HardDisabledForRespawnTest)
                return false;

            if ((object)character == null)
                return false;

            // UnityEngine.Object == null detecta objetos destruidos durante respawn.
            // No pasar personajes muertos o destruidos a Component.GetComponent/GetSEMan/AddComponent.
            if (character == null)
            {
                RemoveStun(character, "destroyed_check");
                return false;
            }

            if (character.IsDead())
            {
                RemoveStun(character, "is_dead_check");
                return false;
            }

            RemoveLegacyStatusEffect(character, "is_stunned_check");

            if (!StunnedUntil.TryGetValue(character, out float endTime))
                return false;

            // The test is strictly less than, so once Time.time equals the end time the stun is
            // over.
            if (Time.time < endTime)
                return true;

            RemoveStun(character, "expired");
            return false;
        }

        /// <summary>
        /// Reads SEMan's private character field by reflection. Any failure yields null, which
        /// IsStunned treats as not stunned.
        /// </summary>
        private static Character GetCharacterFromSEMan(SEMan seMan)
        {
            if (seMan == null || SEManCharacterField == null)
                return null;

            try
            {
                return SEManCharacterField.GetValue(seMan) as Character;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the current id and then advances the counter. On overflow the counter wraps
        /// negative and is reset to 1. For example, after returning int.MaxValue the next id is 1
        /// rather than int.MinValue, which keeps ids positive.
        /// </summary>
        private static int NextDiagId()
        {
            int id = _nextStunDiagId;
            _nextStunDiagId++;
            if (_nextStunDiagId < 1) _nextStunDiagId = 1;
            return id;
        }

        /// <summary>
        /// 0 means this character has no active stun id.
        /// </summary>
        private static int GetActiveDiagId(Character character)
        {
            if ((object)character == null) return 0;
            return ActiveStunDiagIds.TryGetValue(character, out int id) ? id : 0;
        }

        private static void LogSpeedPatchOnce(Character character, float originalSpeed)
        {
            int diagId = GetActiveDiagId(character);
            if (diagId <= 0) return;
            if (!LoggedSpeedPatchIds.Add(diagId)) return;
            LogDiag("SPEED_PATCH id=" + diagId.ToString() + " target=" + DescribeCharacter(character) + " originalSpeed=" + originalSpeed.ToString("0.###") + " newSpeed=0");
        }


        /// <summary>
        /// While this returns false, LogDiag writes nothing.
        /// </summary>
        private static bool GetDiagnosticLogsEnabled()
        {
            return false;
        }


        /// <summary>
        /// Each entry carries the frame count and Time.time, so entries from death, spawn and
        /// cleanup can be put in order.
        /// </summary>
        private static void LogDiag(string message)
        {
            if (!GetDiagnosticLogsEnabled()) return;
            Debug.Log("[LNE Tauren Stun DIAG] frame=" + Time.frameCount.ToString() + " time=" + Time.time.ToString("0.000") + " " + message);
        }

        /// <summary>
        /// Builds a one-line description for logs. Every probe is wrapped, so a half-destroyed
        /// character yields default values instead of throwing. A null reference gives "null" and a
        /// destroyed Unity object gives "destroyed".
        /// </summary>
        private static string DescribeCharacter(Character character)
        {
            if ((object)character == null) return "null";
            if (character == null) return "destroyed";
            string type = character.GetType().Name;
            string name = NormalizeUnityName(character.name);
            bool isPlayer = character is Player;
            bool isLocalPlayer = character == Player.m_localPlayer;
            bool isDead = false;
            try { isDead = character.IsDead(); } catch { }

            ZNetView netView = GetZNetView(character);
            string nview = "nview=null";
            if (netView != null)
            {
                bool valid = false, isOwner = false;
                long owner = 0L;
                try { valid = netView.IsValid(); } catch { }
                try { isOwner = netView.IsOwner(); } catch { }
                try { ZDO zdo = valid ? netView.GetZDO() : null; if (zdo != null) owner = zdo.GetOwner(); } catch { }
                nview = "nview=ok valid=" + valid.ToString() + " isOwner=" + isOwner.ToString() + " owner=" + owner.ToString();
            }

            return type + "(" + name + ") player=" + isPlayer.ToString() + " local=" + isLocalPlayer.ToString() + " dead=" + isDead.ToString() + " " + nview;
        }

        /// <summary>
        /// Reads Character's private network view field by reflection. Returns null for a destroyed
        /// character, a missing field or any exception.
        /// </summary>
        private static ZNetView GetZNetView(Character character)
        {
            if (character == null || CharacterNViewField == null) return null;
            try { return CharacterNViewField.GetValue(character) as ZNetView; }
            catch { return null; }
        }

        /// <summary>
        /// Keeps one LNE_TaurenStunWorldVfx component per character, adding it on the first stun.
        /// It hands the follower the raw duration, not the end time.
        /// </summary>
        private static void ShowWorldVfx(Character target, float duration)
        {
            if (target == null || !GetWorldVfxEnabled())
            {
                LogDiag("VFX_SKIP reason=" + (target == null ? "target_null" : "disabled") + " target=" + DescribeCharacter(target));
                return;
            }

            GameObject prefab = GetStunVfxPrefab();

            if (prefab == null)
            {
                LogDiag("VFX_SKIP reason=prefab_null target=" + DescribeCharacter(target));
                return;
            }

            LNE_TaurenStunWorldVfx follower = target.GetComponent<LNE_TaurenStunWorldVfx>();

            if (follower == null)
            {
                follower = target.gameObject.AddComponent<LNE_TaurenStunWorldVfx>();
            }

            LogDiag("VFX_SHOW id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target) + " duration=" + duration.ToString("0.###") + " follower=" + (follower != null).ToString());
            follower.Show(target, prefab, duration);
        }

        /// <summary>
        /// Per-tick check. IsStunned clears an expired or dead stun by itself, and a live stun only
        /// has its animation end tested; the animation is never restarted here.
        /// </summary>
        internal static void UpdateStunRuntime(Character target)
        {
            if (target == null)
                return;

            // Si el personaje no sigue stunneado, IsStunned ya limpia el stun.
            if (!IsStunned(target))
            {
                return;
            }

            // No reiniciar la animación aquí.
            // Solo revisar si debe detenerse.
            UpdateStunLoopAnimation(target);
        }

        /// <summary>
        /// Stops only the playable animation. The timer, and so the stun itself, stays in place.
        /// </summary>
        internal static void StopStunAnimation(Character target)
        {
            StopStunLoopAnimation(target);

        }

        /// <summary>
        /// Adds at most one LNE_TaurenStunRuntimeController per character and calls Init on every
        /// apply, extensions included.
        /// </summary>
        private static void EnsureRuntimeController(Character target)
        {
            if (target == null)
                return;

            LNE_TaurenStunRuntimeController controller =
                target.GetComponent<LNE_TaurenStunRuntimeController>();

            if (controller == null)
            {
                controller = target.gameObject.AddComponent<LNE_TaurenStunRuntimeController>();
                LogDiag("RUNTIME_CONTROLLER_ADD id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target));
            }

            controller.Init(target);
        }

        /// <summary>
        /// Object.Destroy removes the component at the end of the frame, not immediately.
        /// </summary>
        private static void DestroyRuntimeController(Character target)
        {
            if (target == null)
                return;

            LNE_TaurenStunRuntimeController controller =
                target.GetComponent<LNE_TaurenStunRuntimeController>();

            if (controller != null)
            {
                LogDiag("RUNTIME_CONTROLLER_DESTROY id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target));
                Object.Destroy(controller);
            }
        }


        /// <summary>
        /// Starts the loop clip through a new PlayableGraph whose output drives the character's
        /// Animator. If a graph is already active for the character, only its EndTime is pushed
        /// later, so repeated stuns do not restart the clip. Returns without playing anything when
        /// the clip or the Animator cannot be found.
        /// </summary>
        private static void PlayStunLoopAnimation(Character target, float endTime)
        {
            if (target == null || target.IsDead())
            {
                LogDiag("ANIM_SKIP id=" + GetActiveDiagId(target).ToString() + " reason=target_null_or_dead target=" + DescribeCharacter(target));
                return;
            }

            if (ActiveStunAnimations.TryGetValue(target, out StunAnimationState existingState))
            {
                existingState.EndTime = Mathf.Max(existingState.EndTime, endTime);
                LogDiag("ANIM_EXTEND id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target) + " endTime=" + existingState.EndTime.ToString("0.###"));
                return;
            }

            AnimationClip stunClip = GetStunLoopClip();

            if (stunClip == null)
            {
                LogDiag("ANIM_SKIP id=" + GetActiveDiagId(target).ToString() + " reason=clip_null target=" + DescribeCharacter(target));
                return;
            }

            Animator animator = GetMainAnimator(target);

            if (animator == null)
            {
                Debug.LogWarning("[LNE Tauren Stun] No se encontró Animator para " + target.name + ".");
                LogDiag("ANIM_SKIP id=" + GetActiveDiagId(target).ToString() + " reason=animator_null target=" + DescribeCharacter(target));
                return;
            }

            // NO usar Animator.Play/CrossFade/ResetTrigger.
            // Esta ruta usa Playables + AnimationClipPlayable y restaura CullingMode/Speed al desactivar el stun.
            try
            {
                // The clip is set to loop so it keeps playing for the whole stun. Culling is
                // forced to AlwaysAnimate so the animation runs even when the character is off
                // screen. The earlier culling mode and speed are saved for StopStunLoopAnimation
                // to restore.
                stunClip.wrapMode = WrapMode.Loop;

                AnimatorCullingMode originalCullingMode = animator.cullingMode;
                float originalSpeed = animator.speed;
                animator.enabled = true;
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // GameTime update mode ties playback to scaled game time. The instance id only
                // makes the graph name unique per character.
                PlayableGraph graph = PlayableGraph.Create("LNE_TaurenStunLoopGraph_" + target.GetInstanceID());
                graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                AnimationClipPlayable clipPlayable = AnimationClipPlayable.Create(graph, stunClip);
                clipPlayable.SetApplyFootIK(true);
                clipPlayable.SetTime(0.0);
                clipPlayable.SetSpeed(1.0);

                // Binding the output to the Animator lets the graph override what the Animator's
                // own controller plays until the graph is destroyed.
                AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "LNE_TaurenStunLoopOutput", animator);
                output.SetSourcePlayable(clipPlayable);

                graph.Play();

                ActiveStunAnimations[target] = new StunAnimationState
                {
                    Graph = graph,
                    Animator = animator,
                    OriginalCullingMode = originalCullingMode,
                    OriginalSpeed = originalSpeed,
                    EndTime = endTime
                };

                LNE_Logger.Debug("[LNE Tauren Stun] Animación de stun iniciada | target=" + target.name + " | clip=" + stunClip.name);
                LogDiag("ANIM_START id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target) + " animator=" + animator.name + " clip=" + stunClip.name + " endTime=" + endTime.ToString("0.###"));
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[LNE Tauren Stun] Error reproduciendo LNE_StunnedLoop: " + ex.Message);
                LogDiag("ANIM_EXCEPTION id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target) + " message=" + ex.Message);
                StopStunLoopAnimation(target);
            }
        }

        /// <summary>
        /// Stops the animation once Time.time reaches its EndTime. Before that it does nothing, so
        /// it can be called every tick.
        /// </summary>
        private static void UpdateStunLoopAnimation(Character target)
        {
            if ((object)target == null)
                return;

            if (!ActiveStunAnimations.TryGetValue(target, out StunAnimationState state))
                return;

            if (Time.time < state.EndTime)
            {
                // No volver a reproducir ni resetear la animación.
                return;
            }

            StopStunLoopAnimation(target);
        }

        /// <summary>
        /// Destroys the graph if it is still valid, restores the saved culling mode and speed if
        /// the Animator still exists, and forgets the state. Does nothing when no animation is
        /// active.
        /// </summary>
        private static void StopStunLoopAnimation(Character target)
        {
            if ((object)target == null)
                return;

            if (!ActiveStunAnimations.TryGetValue(target, out StunAnimationState state))
                return;

            if (state.Graph.IsValid())
                state.Graph.Destroy();

            if (state.Animator != null)
            {
                state.Animator.cullingMode = state.OriginalCullingMode;
                state.Animator.speed = state.OriginalSpeed;
            }

            ActiveStunAnimations.Remove(target);
            LogDiag("ANIM_STOP id=" + GetActiveDiagId(target).ToString() + " target=" + DescribeCharacter(target));
        }

        private static AnimationClip GetStunLoopClip()
        {
            // El clip se cachea en "_stunLoopClip" y se reintenta como máximo cada 5 segundos.
            if (_stunLoopClip != null)
                return _stunLoopClip;

            // Example: a failed search at Time.time 12 blocks further searches until 17. The
            // lookup over loaded objects is tried first, then the asset bundle, which is only ever
            // tried once.
            if (Time.time < _nextClipSearchTime)
                return null;

            _nextClipSearchTime = Time.time + 5f;

            _stunLoopClip = FindAnimationClipByName("LNE_StunnedLoop");

            if (_stunLoopClip == null)
                _stunLoopClip = LoadStunLoopClipFromAssetBundle();

            if (_stunLoopClip != null)
            {
                LNE_Logger.Debug("[LNE Tauren Stun] Clip de stun encontrado: " + _stunLoopClip.name);
                LogDiag("ANIM_CLIP_FOUND clip=" + _stunLoopClip.name);
                return _stunLoopClip;
            }

            // Evitar spam por frame si no encuentra el clip.
            if (!_loggedMissingStunLoopClip)
            {
                _loggedMissingStunLoopClip = true;
                Debug.LogWarning("[LNE Tauren Stun] No se encontró AnimationClip: LNE_StunnedLoop");
                LogDiag("ANIM_CLIP_MISSING clip=LNE_StunnedLoop");
            }
            return null;
        }

        /// <summary>
        /// There is one attempt for the whole run. The flag is set before loading, so a failure or
        /// an exception is not retried.
        /// </summary>
        private static AnimationClip LoadStunLoopClipFromAssetBundle()
        {
            // Cargar una sola vez
            if (_searchedStunLoopClipAssetBundle)
                return null;

            _searchedStunLoopClipAssetBundle = true;

            try
            {
                AssetBundle bundle = ItemManager.PrefabManager.RegisterAssetBundle(StunVfxAssetBundleName, StunVfxAssetFolder);

                if (bundle == null) return null;

                AnimationClip clip = bundle.LoadAsset<AnimationClip>("LNE_StunnedLoop");
                if (clip != null)
                {
                    LogDiag("ANIM_CLIP_BUNDLE_FOUND clip=" + clip.name + " bundle=" + StunVfxAssetBundleName);
                }
                return clip;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[LNE Tauren Stun] No se pudo cargar LNE_StunnedLoop desde el AssetBundle " + StunVfxAssetBundleName + ": " + ex.Message);
                LogDiag("ANIM_CLIP_BUNDLE_EXCEPTION clip=LNE_StunnedLoop message=" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Scans every loaded AnimationClip, then the clips of every RuntimeAnimatorController,
        /// comparing names with IsSameUnityName. Both scans walk all loaded objects of their type,
        /// which is why GetStunLoopClip limits how often this runs.
        /// </summary>
        private static AnimationClip FindAnimationClipByName(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName))
                return null;

            // 1) Buscar AnimationClip por nombre exacto.
            AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();

            foreach (AnimationClip clip in clips)
            {
                if (clip == null)
                {
                    continue;
                }

                if (IsSameUnityName(clip.name, clipName))
                    return clip;
            }

            // 2) Respaldo: buscar dentro de RuntimeAnimatorController.
            RuntimeAnimatorController[] controllers =
                Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>();

            foreach (RuntimeAnimatorController controller in controllers)
            {
                if (controller == null || controller.animationClips == null)
                {
                    continue;
                }

                foreach (AnimationClip clip in controller.animationClips)
                {
                    if (clip == null)
                    {
                        continue;
                    }

                    if (IsSameUnityName(clip.name, clipName))
                        return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for an Animator on a direct child named Visual, then on any descendant named
        /// Visual (inactive ones included), and finally takes the first Animator found, which may
        /// be on the character root itself. Returns null when there is none.
        /// </summary>
        private static Animator GetMainAnimator(Character character)
        {
            if (character == null)
                return null;

            Transform visual = character.transform.Find("Visual");

            if (visual != null)
            {
                Animator visualAnimator = visual.GetComponent<Animator>();

                if (visualAnimator != null)
                    return visualAnimator;
            }

            Animator[] animators = character.GetComponentsInChildren<Animator>(true);

            foreach (Animator animator in animators)
            {
                if (animator == null)
                {
                    continue;
                }

                if (string.Equals(
                    animator.name,
                    "Visual",
                    System.StringComparison.OrdinalIgnoreCase))
                {
                    return animator;
                }
            }

            return animators.Length > 0 ? animators[0] : null;
        }
        /// <summary>
        /// Compares case-insensitively after trimming and dropping a trailing "(Clone)". For
        /// example, "Foo(Clone)" matches "foo".
        /// </summary>
        private static bool IsSameUnityName(string a, string b)
        {
            return string.Equals(
                NormalizeUnityName(a),
                NormalizeUnityName(b),
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: " Bar (Clone) " trims to "Bar (Clone)", loses the suffix to become "Bar ", and
        /// trims again to "Bar". Null or whitespace gives an empty string.
        /// </summary>
        private static string NormalizeUnityName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "";

            string cleanName = name.Trim();

            if (cleanName.EndsWith("(Clone)", System.StringComparison.OrdinalIgnoreCase))
            {
                cleanName = cleanName.Substring(0, cleanName.Length - "(Clone)".Length).Trim();
            }

            return cleanName;
        }

        /// <summary>
        /// Unlike the clip, the prefab gets a single load attempt. After a miss, every later call
        /// returns null at once, and the warning is printed only once.
        /// </summary>
        private static GameObject GetStunVfxPrefab()
        {
            // Se cachea con "_searchedStunVfxPrefab" y "_loggedMissingStunVfx".
            if (_stunVfxPrefab != null)
                return _stunVfxPrefab;

            if (_searchedStunVfxPrefab)
                return null; // Load una sola vez, no en cada frame

            _searchedStunVfxPrefab = true;

            try
            {
                AssetBundle bundle = ItemManager.PrefabManager.RegisterAssetBundle(StunVfxAssetBundleName, StunVfxAssetFolder);
                if (bundle != null)
                {
                    _stunVfxPrefab = bundle.LoadAsset<GameObject>(StunVfxPrefabName);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[LNE Tauren Stun] No se pudo cargar LNE_VFX_Stun: " + ex.Message);
            }

            if (_stunVfxPrefab == null && !_loggedMissingStunVfx)
            {
                _loggedMissingStunVfx = true;
                Debug.LogWarning("[LNE Tauren Stun] No se encontró el prefab LNE_VFX_Stun dentro del AssetBundle " + StunVfxAssetBundleName + ".");
            }

            return _stunVfxPrefab;
        }

        /// <summary>
        /// A failed load leaves the cache null, so the next call tries again.
        /// </summary>
        private static Sprite GetStunIcon()
        {
            if (_stunIcon != null)
                return _stunIcon;

            try
            {
                _stunIcon = LNE_EmbeddedIconLoader.LoadSprite(StunIconFileName);
            }
            catch
            {
                _stunIcon = null;
            }

            return _stunIcon;
        }

        /// <summary>
        /// Uses the local player's progression with affectingPlayer set to false, floored at 0.1.
        /// Without a local player it returns 1.25.
        /// </summary>
        internal static float GetDuration()
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer != null)
            {
                return Mathf.Max(
                    0.1f,
                    LNE_TaurenStompAbilitySystem.GetProgressiveStunDuration(localPlayer, false));
            }

            return 1.25f;
        }

        internal static float GetWorldVfxHeight()
        {
            return 1.2f;
        }

        internal static float GetWorldVfxScale()
        {
            return 0.1f;
        }

        internal static float GetWorldVfxRotationSpeed()
        {
            return 160f;
        }

        internal static bool GetWorldVfxBobbingEnabled()
        {
            return true;
        }

        internal static float GetWorldVfxBobSpeed()
        {
            return 3f;
        }

        internal static float GetWorldVfxBobAmount()
        {
            return 0.08f;
        }

        /// <summary>
        /// A missing config entry counts as enabled. GetAffectsPlayers follows the same rule.
        /// </summary>
        private static bool GetEnabled()
        {
            return LNE_RaceServerConfig.TaurenStunEnabled == null ||
                   LNE_RaceServerConfig.TaurenStunEnabled.Value;
        }

        private static float GetChance()
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer != null)
            {
                return LNE_TaurenStompAbilitySystem.GetProgressiveStunChance(
                    localPlayer,
                    false);
            }

            return 0.1f;
        }

        private static bool GetAffectsPlayers()
        {
            return LNE_RaceServerConfig.TaurenStunAffectsPlayers == null ||
                   LNE_RaceServerConfig.TaurenStunAffectsPlayers.Value;
        }

        private static bool GetWorldVfxEnabled()
        {
            return true;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so a stunned humanoid
        /// cannot begin an attack. Null or dead instances go on to the original.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_TaurenStun_Patch
        {
            private static bool Prefix(Humanoid __instance)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return true;

                if (__instance == null || __instance.IsDead())
                    return true;

                return !LNE_TaurenStunStatusEffect.IsStunned(__instance);
            }
        }

        /// <summary>
        /// Sets the original's result to false and skips the original, so a stunned humanoid's
        /// block always fails.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Humanoid_BlockAttack_TaurenStun_Patch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return true;

                if (__instance == null || __instance.IsDead())
                    return true;

                if (!LNE_TaurenStunStatusEffect.IsStunned(__instance))
                    return true;

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// While stunned, the jump is skipped entirely.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Jump")]
        private static class Character_Jump_TaurenStun_Patch
        {
            private static bool Prefix(Character __instance)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return true;

                if (__instance == null || __instance.IsDead())
                    return true;

                return !LNE_TaurenStunStatusEffect.IsStunned(__instance);
            }
        }

        /// <summary>
        /// Runs before the game's own death handling, so the stun's timer, animation and controller
        /// are cleared while the character is still intact.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_TaurenStunCleanup_Patch
        {
            private static void Prefix(Character __instance)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return;

                LNE_TaurenStunStatusEffect.LogDiag("ON_DEATH target=" + LNE_TaurenStunStatusEffect.DescribeCharacter(__instance));
                LNE_TaurenStunStatusEffect.RemoveStun(__instance, "death");
            }
        }


        /// <summary>
        /// By the time the player has spawned the network layer exists, so RPC registration is
        /// tried again here. Any stun left over from before death is cleared on the new player.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_TaurenStunRpc_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return;

                LNE_TaurenStunStatusEffect.LogDiag("PLAYER_ON_SPAWNED target=" + LNE_TaurenStunStatusEffect.DescribeCharacter(__instance));
                LNE_TaurenStunStatusEffect.RegisterRpcIfNeeded();
                LNE_TaurenStunStatusEffect.RemoveStun(__instance, "spawned");
            }
        }

        /// <summary>
        /// Only the local player's Update drives the global sweep, throttled by
        /// GlobalCleanupInterval. The sweep covers every character with a timer, not just the
        /// player, and without a local player no sweep runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_TaurenStunCleanup_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return;

                if (__instance == null || __instance != Player.m_localPlayer)
                    return;

                if (Time.time < LNE_TaurenStunStatusEffect._nextGlobalCleanupTime)
                    return;

                LNE_TaurenStunStatusEffect._nextGlobalCleanupTime = Time.time + LNE_TaurenStunStatusEffect.GlobalCleanupInterval;
                LNE_TaurenStunStatusEffect.CleanupExpiredStuns("global_tick");
            }
        }

        /// <summary>
        /// Runs after the status-effect speed modifiers. A stunned character's speed becomes 0, and
        /// the incoming value is logged once per stun.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class SEMan_ApplyStatusEffectSpeedMods_TaurenStun_Patch
        {
            private static void Postfix(SEMan __instance, ref float speed)
            {
                if (LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
                    return;

                Character character = LNE_TaurenStunStatusEffect.GetCharacterFromSEMan(__instance);

                if (!LNE_TaurenStunStatusEffect.IsStunned(character))
                    return;

                LNE_TaurenStunStatusEffect.LogSpeedPatchOnce(character, speed);
                speed = 0f;
            }
        }
    }
}
