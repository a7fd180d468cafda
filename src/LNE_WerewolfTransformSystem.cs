/*
 * Turns a player who carries the werewolf race status effect into a visible beast form and back,
 * and keeps every client's view of that form in step through the player's ZDO. A key press by the
 * local player, or a moon-forced call, queues a delayed reveal and increments a ZDO sequence
 * counter that remote clients answer with a power aura. When the delay passes, the ZDO werewolf
 * flag, end time and status effect are set. A Harmony postfix on Player.Update drives input,
 * duration and HUD for the local player, and every 0.2 seconds re-applies visuals for all players
 * from the ZDO flag: it shows the werewolf visual root, hides the human body renderers and forces
 * animators to animate. Per-player state lives in static dictionaries keyed by Player, which are
 * cleared on death and destroy and purged of destroyed keys on spawn.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_WerewolfTransformSystem
    {
        /// <summary>
        /// Status effect name matched without regard to case in HasWerewolfRace, as a second test
        /// next to the registered race effect instance.
        /// </summary>
        private const string WerewolfRaceEffectName = "SE_RaceWerewolf";
        /// <summary>
        /// Name whose stable hash identifies the form status effect when it is checked for or
        /// removed.
        /// </summary>
        private const string WerewolfFormEffectName = "SE_WerewolfForm";
        /// <summary>
        /// ZDO bool that every client reads as the single record of whether the player is currently
        /// in beast form.
        /// </summary>
        private const string ZdoIsWerewolf = "LNE_IsWerewolf";
        /// <summary>
        /// ZDO float holding the network time at which a voluntary form ends; 0 means no timed end,
        /// which is what pending and moon-forced forms store.
        /// </summary>
        private const string ZdoWerewolfEndTime = "LNE_WerewolfEndTime";
        /// <summary>
        /// ZDO int incremented at each transform start; remote clients compare it with the last
        /// value they saw so that they play the start aura once.
        /// </summary>
        private const string ZdoWerewolfTransformSeq = "LNE_WerewolfTransformSeq";
        /// <summary>
        /// ZDO bool marking a form imposed by the moon; while it is set, the key cannot revert the
        /// form and HandleLocalDuration never ends it.
        /// </summary>
        internal const string ZdoWerewolfMoonForced = "LNE_WerewolfMoonForced";
        /// <summary>
        /// Exact child object name, compared after trimming and removing a "(Clone)" suffix, that
        /// marks the werewolf visual root under a player.
        /// </summary>
        private const string WerewolfVisualRootName = "LNE_RaceVisual_LNE_Werewolf";
        /// <summary>
        /// Race prefab name written to the ZDO and to custom data when no synced race name can be
        /// found.
        /// </summary>
        private const string WerewolfRacePrefabName = "LNE_Werewolf";
        /// <summary>
        /// The same key is used both in the ZDO and in the player's custom data, and
        /// GetSyncedRacePrefabName reads it from either place.
        /// </summary>
        private const string ZdoCurrentRacePrefab = "LNE_CurrentRacePrefab";
        private const string ZdoCurrentRaceHash = "LNE_CurrentRaceHash";
        /// <summary>
        /// Trigger sent both to the character's animation wrapper and to the Visual Animator when
        /// the power aura plays.
        /// </summary>
        private const string GuardianPowerTriggerName = "gpower";
        /// <summary>
        /// Clip name searched among loaded clips, both for the playable fallback and for the length
        /// that PlayTransformationAnimationAndFx returns.
        /// </summary>
        private const string GuardianPowerClipName = "GuardianPower";
        /// <summary>
        /// Effect prefabs are looked up by these names in ZNetScene; the two fenring prefabs make
        /// up the detransform effect.
        /// </summary>
        private const string GuardianPowerFxPrefabName = "fx_GP_Activation";
        private const string FenringDeathVfxPrefabName = "vfx_fenring_death";
        private const string FenringDeathSfxPrefabName = "sfx_fenring_death";
        /// <summary>
        /// Localization keys resolved through L and LF.
        /// </summary>
        private const string LocTransformAlreadyStarted = "$lne_werewolf_transform_already_started";
        private const string LocTransformCooldown = "$lne_werewolf_transform_cooldown";
        private const string LocTransformCurseAwakens = "$lne_werewolf_transform_curse_awakens";
        private const string LocTransformBeastAwakens = "$lne_werewolf_transform_beast_awakens";
        private const string LocTransformReturnMortal = "$lne_werewolf_transform_return_mortal";
        // Lobo/hombre-lobo transform diagnostics. Keep disabled in release builds
        // to protect client FPS; enable temporarily only when validating a bug.
        private const bool WerewolfDebugLogs = false;

        /// <summary>
        /// For each player, the enabled and forceRenderingOff values every human body renderer had
        /// before it was hidden; the entry exists only while the renderers are hidden and is
        /// removed once they are restored.
        /// </summary>
        private static readonly Dictionary<Player, Dictionary<Renderer, RendererState>> HiddenRendererStates = new Dictionary<Player, Dictionary<Renderer, RendererState>>();
        /// <summary>
        /// For each player, every animator's culling mode before it was forced to AlwaysAnimate;
        /// the modes are put back and the entry removed when the form ends.
        /// </summary>
        private static readonly Dictionary<Player, Dictionary<Animator, AnimatorCullingMode>> SavedAnimatorCullingModes = new Dictionary<Player, Dictionary<Animator, AnimatorCullingMode>>();
        /// <summary>
        /// Last form state applied for each player, used to detect a change from true to false so
        /// the detransform effect plays once.
        /// </summary>
        private static readonly Dictionary<Player, bool> LastWerewolfTransformState = new Dictionary<Player, bool>();
        /// <summary>
        /// Time.time at which a pending transform becomes the real form; IsTransformRevealPending
        /// tests only whether a key is present.
        /// </summary>
        private static readonly Dictionary<Player, float> PendingWerewolfRevealTimes = new Dictionary<Player, float>();
        /// <summary>
        /// Duration to apply when the pending reveal completes; moon-forced reveals store 0.
        /// </summary>
        private static readonly Dictionary<Player, float> PendingWerewolfDurations = new Dictionary<Player, float>();
        /// <summary>
        /// Whether the pending reveal completes as a moon-forced form.
        /// </summary>
        private static readonly Dictionary<Player, bool> PendingWerewolfMoonForced = new Dictionary<Player, bool>();
        /// <summary>
        /// Earliest Time.time at which TryRefreshRaceVisualController may run again for a player,
        /// which limits it to once a second.
        /// </summary>
        private static readonly Dictionary<Player, float> LastRaceVisualRefreshAttempt = new Dictionary<Player, float>();
        /// <summary>
        /// Last ZDO transform sequence value this client has seen for each player.
        /// </summary>
        private static readonly Dictionary<Player, int> LastSeenTransformSeq = new Dictionary<Player, int>();
        /// <summary>
        /// Time.time of the last power aura for each player, used for a two second debounce.
        /// </summary>
        private static readonly Dictionary<Player, float> LastTransformFxTime = new Dictionary<Player, float>();
        /// <summary>
        /// Cached hierarchy lookups for each player, so that GetComponentsInChildren is not called
        /// on every 0.2 second refresh.
        /// </summary>
        private static readonly Dictionary<Player, WerewolfHierarchyCache> HierarchyCaches = new Dictionary<Player, WerewolfHierarchyCache>();
        /// <summary>
        /// Original localScale of each werewolf visual root, keyed by GameObject, so the moon scale
        /// is always applied to the first recorded scale instead of compounding.
        /// </summary>
        private static readonly Dictionary<GameObject, Vector3> OriginalWerewolfVisualScales = new Dictionary<GameObject, Vector3>();

        /// <summary>
        /// Recomputed from the effect name each time it is read.
        /// </summary>
        private static int WerewolfFormHash => WerewolfFormEffectName.GetStableHashCode();
        /// <summary>
        /// One process-wide deadline in Time.time, set by Activate and read by the local input and
        /// HUD code; it is kept neither per player nor in the ZDO.
        /// </summary>
        private static float _nextTransformTime;
        private static float _nextVisualRefresh;
        private static GameObject _transformHudRoot;
        private static Image _transformHudIcon;
        private static Image _transformHudActiveOverlay;
        private static Image _transformHudCooldownOverlay;
        private static Text _transformHudTimerText;
        private static Text _transformHudKeyText;
        /// <summary>
        /// Player the HUD was built for; when the local player differs, EnsureTransformHud destroys
        /// the HUD and builds it again.
        /// </summary>
        private static Player _transformHudOwner;
        /// <summary>
        /// Last key label and timer value drawn, so the Text components are rewritten only when the
        /// shown value changes; int.MinValue means nothing has been drawn yet.
        /// </summary>
        private static KeyCode _transformHudLastKey = KeyCode.None;
        private static int _transformHudLastTimerValue = int.MinValue;
        private const string WerewolfFormIconFileName = "WerewolfFormIcon.png";

        /// <summary>
        /// Per-player cache of hierarchy scans. The Next* fields are Time.time deadlines for the
        /// next rescan, the scratch lists are buffers reused by GetComponentsInChildren, and the
        /// other lists hold the results read by the visibility, body-hiding and animator code.
        /// </summary>
        private sealed class WerewolfHierarchyCache
        {
            public float NextMissingRootSearch;
            public float NextHumanRendererRefresh;
            public float NextAnimatorRefresh;
            /// <summary>
            /// GetWerewolfVisualRoots returns this list itself, so callers read it and must not
            /// change it.
            /// </summary>
            public readonly List<GameObject> Roots = new List<GameObject>(2);
            public readonly List<Transform> TransformScratch = new List<Transform>(96);
            public readonly List<Renderer> RendererScratch = new List<Renderer>(48);
            public readonly List<Renderer> VisualRenderers = new List<Renderer>(24);
            public readonly List<SkinnedMeshRenderer> VisualSkinnedMeshes = new List<SkinnedMeshRenderer>(16);
            public readonly List<Renderer> HumanBodyRenderers = new List<Renderer>(8);
            public readonly List<Animator> Animators = new List<Animator>(8);
        }

        /// <summary>
        /// Postfix on Player.Update that runs once for every Player instance, local and remote, on
        /// each frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_WerewolfTransformPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null)
                    return;

                // A dead player gets only the death cleanup; for this call the local-player steps
                // and the shared visual refresh are skipped.
                if (__instance.IsDead())
                {
                    HandleDeathCleanup(__instance);
                    return;
                }

                // Reveal, input, duration and HUD are handled only for the local player, whose
                // client owns the ZDO and writes the form state that the other clients read.
                if (__instance == Player.m_localPlayer)
                {
                    // The pending reveal is checked before input, so a reveal that becomes due
                    // this frame is already a real form when the key press is examined.
                    HandlePendingTransformReveal(__instance);
                    HandleLocalInput(__instance);
                    HandleLocalDuration(__instance);
                    UpdateTransformHud(__instance);
                }

                // _nextVisualRefresh is one static deadline shared by all players, so whichever
                // Player.Update runs first after it passes refreshes every player, at most once
                // per 0.2 seconds.
                if (Time.time >= _nextVisualRefresh)
                {
                    _nextVisualRefresh = Time.time + 0.2f;
                    RefreshAllWerewolfVisuals();
                }
            }
        }


        /// <summary>
        /// Runs before the game's death handling, so form state and hidden renderers are reset
        /// while the player object is still intact.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_WerewolfPatch
        {
            private static void Prefix(Character __instance)
            {
                if (!(__instance is Player player)) return;
                CleanupForPlayerLifecycle(player, "Character.OnDeath");
            }
        }

        /// <summary>
        /// Restores renderer and animator state and drops every dictionary entry for a player that
        /// is being destroyed.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_WerewolfTransformCleanupPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                CleanupForPlayerLifecycle(__instance, "Player.OnDestroy");
            }
        }

        /// <summary>
        /// When the local player spawns, entries whose Player has been destroyed are purged from
        /// all per-player dictionaries.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_WerewolfTransformCleanupPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                CleanupDestroyedPlayerKeys();
            }
        }

        /// <summary>
        /// Snapshot of the two renderer properties that HideHumanRenderers changes and
        /// RestoreHumanRenderers puts back.
        /// </summary>
        private struct RendererState
        {
            public bool Enabled;
            public bool ForceRenderingOff;
        }

        /// <summary>
        /// Handles a key press in this order: ignore it without the race, refuse while a reveal is
        /// pending, revert the form if transformed unless the moon forces it, refuse during the
        /// cooldown, and otherwise start a transform.
        /// </summary>
        private static void HandleLocalInput(Player player)
        {
            if (player == null)
                return;

            if (!WasTransformKeyPressed())
                return;

            if (!HasWerewolfRace(player))
                return;

            if (IsTransformRevealPending(player))
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, L(LocTransformAlreadyStarted, ""));
                }

                return;
            }

            // Pressing the key while transformed reverts the form, so the same key works in both
            // directions.
            if (IsTransformed(player))
            {
                if (IsMoonForced(player))
                {
                    if (MessageHud.instance != null)
                    {
                        // The text is chosen here by language, Spanish directly and other
                        // languages through the English helper, instead of through a localization
                        // key.
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, IsSpanishLanguage() ? "La luna domina tu forma. No puedes volver a ser humano todavía." : LNE_Localization.English("The moon controls your form. You cannot return to human yet."));
                    }
                }
                else
                {
                    ForceDeactivate(player, quiet: false);
                }
                return;
            }

            // Example: with a cooldown of 180 and an activation at Time.time 100, a press at 250.4
            // gives remaining Ceil(29.6) = 30, shown as 30s.
            if (Time.time < _nextTransformTime)
            {
                float remaining = Mathf.Ceil(_nextTransformTime - Time.time);
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, LF(LocTransformCooldown, "Transformación en recarga: {0}s", remaining.ToString("0")));
                }

                return;
            }

            Activate(player);
        }

        /// <summary>
        /// Ends a timed form once network time reaches the ZDO end time; moon-forced forms and an
        /// end time of 0 are left running.
        /// </summary>
        private static void HandleLocalDuration(Player player)
        {
            if (player == null || !IsTransformed(player))
                return;

            if (IsMoonForced(player))
                return;

            ZNetView view = player.m_nview;
            if (view == null || !view.IsValid())
                return;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;

            float endTime = zdo.GetFloat(ZdoWerewolfEndTime, 0f);
            if (endTime <= 0f)
                return;

            // Network time is compared because CompleteWerewolfActivation wrote the end time with
            // GetTimeSeconds, not with Time.time.
            float now = GetTimeSeconds();
            if (now >= endTime)
            {
                ForceDeactivate(player, quiet: false);
            }
        }

        /// <summary>
        /// Starts a voluntary transform without showing the beast yet: the cooldown starts now, the
        /// reveal is queued for after the power aura, and the ZDO is changed so that remote clients
        /// play the aura too.
        /// </summary>
        private static void Activate(Player player)
        {
            if (player == null || player.GetSEMan() == null)
                return;

            // The duration is read now and stored with the pending entry, so the reveal applies
            // the value this call saw.
            float duration = GetTransformDuration(player);
            float cooldown = GetTransformCooldown();
            float revealDelay = GetTransformRevealDelay();

            // The cooldown runs from the press, not from the reveal or from the end of the form;
            // with a cooldown of 180 and a reveal delay of 0.65, about 179.35 seconds remain when
            // the beast appears.
            _nextTransformTime = Time.time + cooldown;

            // Retrasa el cambio de forma de verdad hasta que termina el aura de poder.
            // Así el fx no se ejecuta justo encima del body humano y el transform resulta más inmersivo.
            PendingWerewolfRevealTimes[player] = Time.time + revealDelay;
            PendingWerewolfDurations[player] = duration;
            // A voluntary start clears any moon request, so the reveal will write a timed form.
            PendingWerewolfMoonForced[player] = false;
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    // Marcamos el inicio del cambio al instante y dejamos pendiente sólo
                    // el reveal visual para todos los clientes.
                    zdo.Set(ZdoIsWerewolf, false);
                    zdo.Set(ZdoWerewolfEndTime, 0f);
                    zdo.Set(ZdoWerewolfMoonForced, false);
                    // The increment is the start signal that remote clients watch; storing it
                    // locally as well means HandleTransformStartSignal does not treat this
                    // client's own change as new.
                    int seq = zdo.GetInt(ZdoWerewolfTransformSeq, 0) + 1;
                    zdo.Set(ZdoWerewolfTransformSeq, seq);
                    LastSeenTransformSeq[player] = seq;
                }
            }

            // During the delay the human body is shown and the beast root hidden, so the aura
            // plays over the human form; animators are forced to animate so the aura clip plays
            // even when off screen.
            RestoreHumanRenderers(player);
            SetWerewolfVisualVisible(player, false);
            ForceAnimatorsAlwaysAnimate(player);
            PlayWerewolfTransformationPowerFx(player);
            MarkAzuPreviewDirty();

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, L(LocTransformCurseAwakens, ""));
            }
        }


        /// <summary>
        /// Starts a moon-forced form or converts to one. An existing form is only flagged, and its
        /// status effect is reset to duration 0. A pending reveal is switched to moon-forced.
        /// Otherwise the same delayed reveal as in Activate is queued, but the cooldown is left
        /// alone and no message is shown.
        /// </summary>
        internal static void ActivateMoonForced(Player player)
        {
            if (player == null || player.IsDead() || !HasWerewolfRace(player) || player.GetSEMan() == null)
                return;

            if (IsTransformed(player))
            {
                // Setting the flag also zeroes the ZDO end time, so HandleLocalDuration stops
                // ending this form.
                SetMoonForcedNetworkState(player, true);
                EnsureFormStatusDuration(player, 0f);
                return;
            }

            if (IsTransformRevealPending(player))
            {
                // Only the pending entries change; the ZDO moon flag is written when
                // CompleteWerewolfActivation runs.
                PendingWerewolfMoonForced[player] = true;
                PendingWerewolfDurations[player] = 0f;
                return;
            }

            float revealDelay = GetTransformRevealDelay();
            PendingWerewolfRevealTimes[player] = Time.time + revealDelay;
            PendingWerewolfDurations[player] = 0f;
            PendingWerewolfMoonForced[player] = true;
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZdoIsWerewolf, false);
                    zdo.Set(ZdoWerewolfEndTime, 0f);
                    zdo.Set(ZdoWerewolfMoonForced, true);
                    int seq = zdo.GetInt(ZdoWerewolfTransformSeq, 0) + 1;
                    zdo.Set(ZdoWerewolfTransformSeq, seq);
                    LastSeenTransformSeq[player] = seq;
                }
            }

            RestoreHumanRenderers(player);
            SetWerewolfVisualVisible(player, false);
            ForceAnimatorsAlwaysAnimate(player);
            PlayWerewolfTransformationPowerFx(player);
            MarkAzuPreviewDirty();
        }

        /// <summary>
        /// Reverts a form only while it is flagged moon-forced; quiet suppresses the detransform
        /// effect and the message.
        /// </summary>
        internal static void EndMoonForced(Player player, bool quiet = false)
        {
            if (player == null || !IsMoonForced(player))
                return;

            ForceDeactivate(player, quiet);
        }

        private static bool IsTransformRevealPending(Player player)
        {
            if (player == null)
                return false;

            return PendingWerewolfRevealTimes.ContainsKey(player);
        }

        /// <summary>
        /// Completes a pending reveal once its Time.time deadline has passed. All three pending
        /// entries are removed before the form is completed, so the reveal runs once even if
        /// completion stops partway.
        /// </summary>
        private static void HandlePendingTransformReveal(Player player)
        {
            if (player == null)
                return;

            if (!PendingWerewolfRevealTimes.TryGetValue(player, out float revealTime))
                return;

            if (Time.time < revealTime)
                return;

            // The current duration setting is used only when no pending duration was stored.
            float duration = GetTransformDuration(player);
            if (PendingWerewolfDurations.TryGetValue(player, out float pendingDuration))
                duration = pendingDuration;

            bool moonForced = PendingWerewolfMoonForced.TryGetValue(player, out bool pendingMoonForced) && pendingMoonForced;
            PendingWerewolfRevealTimes.Remove(player);
            PendingWerewolfDurations.Remove(player);
            PendingWerewolfMoonForced.Remove(player);
            CompleteWerewolfActivation(player, duration, moonForced);
        }

        /// <summary>
        /// Makes the form real: the status effect, the ZDO flag, the moon flag, the end time and
        /// the race prefab are written, and then this client's visuals switch to the beast.
        /// </summary>
        private static void CompleteWerewolfActivation(Player player, float duration, bool moonForced)
        {
            if (player == null || player.GetSEMan() == null)
                return;

            // Moon-forced forms get a status effect with duration 0, to match the 0 end time
            // written below.
            EnsureFormStatusDuration(player, moonForced ? 0f : duration);

            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZdoIsWerewolf, true);
                    zdo.Set(ZdoWerewolfMoonForced, moonForced);
                    // Example: a duration of 60 at network time 1000 stores an end time of 1060;
                    // moon-forced forms store 0, so no timed end applies.
                    zdo.Set(ZdoWerewolfEndTime, moonForced ? 0f : GetTimeSeconds() + duration);

                    // Custom data is tried first, then the ZDO, and the default werewolf prefab
                    // name when neither holds a value.
                    string currentRacePrefab = GetSyncedRacePrefabName(player, zdo);
                    if (string.IsNullOrWhiteSpace(currentRacePrefab))
                        currentRacePrefab = WerewolfRacePrefabName;

                    zdo.Set(ZdoCurrentRacePrefab, currentRacePrefab);
                    // The race name and its stable hash are written together so that readers of
                    // either key agree.
                    zdo.Set(ZdoCurrentRaceHash, currentRacePrefab.GetStableHashCode());
                }
            }

            // Recording true here means that a later false read from the ZDO counts as a change
            // and plays the detransform effect.
            LastWerewolfTransformState[player] = true;
            ForceAnimatorsAlwaysAnimate(player);
            // Adds or refreshes the race visual controller so that the werewolf root exists before
            // it is shown.
            TryRefreshRaceVisualController(player);
            SetWerewolfVisualVisible(player, true);
            ExpandWerewolfBounds(player);
            HideHumanRenderers(player);
            MarkAzuPreviewDirty();

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, L(LocTransformBeastAwakens, ""));
            }
        }

        /// <summary>
        /// Adds the form status effect with a given ttl by setting the ttl on the registered
        /// definition for the call and restoring it in finally, so the shared definition keeps its
        /// configured value even if AddStatusEffect throws. The returned instance, when there is
        /// one, is then given the same ttl directly.
        /// </summary>
        private static void EnsureFormStatusDuration(Player player, float duration)
        {
            SEMan seMan = player?.GetSEMan();
            StatusEffect formDef = EffectRegister.werewolfFormEffect;
            if (seMan == null || formDef == null)
                return;

            float originalTtl = formDef.m_ttl;
            StatusEffect instance = null;
            try
            {
                formDef.m_ttl = duration;
                instance = seMan.AddStatusEffect(formDef.NameHash(), true);
            }
            finally
            {
                formDef.m_ttl = originalTtl;
            }

            if (instance != null)
                instance.m_ttl = duration;
        }

        /// <summary>
        /// Reads the moon flag from the ZDO; returns false when the view or the ZDO is missing.
        /// </summary>
        internal static bool IsMoonForced(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return false;

            ZDO zdo = player.m_nview.GetZDO();
            return zdo != null && zdo.GetBool(ZdoWerewolfMoonForced, false);
        }

        /// <summary>
        /// Setting forced also clears the end time; clearing forced leaves the end time as it is.
        /// </summary>
        private static void SetMoonForcedNetworkState(Player player, bool forced)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return;

            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null)
                return;

            zdo.Set(ZdoWerewolfMoonForced, forced);
            if (forced)
                zdo.Set(ZdoWerewolfEndTime, 0f);
        }

        /// <summary>
        /// Ends the form together with any pending work. Removing the status effect and restoring
        /// local visuals happen on any client, but the ZDO is written only where this client owns
        /// the view. Quiet skips the detransform effect and the message, and the message goes to
        /// the local player only.
        /// </summary>
        private static void ForceDeactivate(Player player, bool quiet)
        {
            if (player == null)
                return;

            PendingWerewolfRevealTimes.Remove(player);
            PendingWerewolfDurations.Remove(player);
            PendingWerewolfMoonForced.Remove(player);

            // Read before the ZDO is cleared, so the effect plays only when a form was actually
            // active.
            bool wasTransformed = IsTransformed(player);

            if (player.GetSEMan() != null)
                player.GetSEMan().RemoveStatusEffect(WerewolfFormHash, true);

            ZNetView view = player.m_nview;
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ZdoIsWerewolf, false);
                    zdo.Set(ZdoWerewolfEndTime, 0f);
                    zdo.Set(ZdoWerewolfMoonForced, false);
                }
            }

            if (!quiet && wasTransformed && !player.IsDead())
            {
                PlayWerewolfDetransformFx(player);
            }

            RestoreHumanRenderers(player);
            SetWerewolfVisualVisible(player, false);
            // Only culling modes are put back here; the enabled state and speed set by
            // ForceAnimatorsAlwaysAnimate stay as they are.
            RestoreAnimatorCullingModes(player);

            // Setting false here means the next shared refresh sees no change from true to false
            // and does not play the detransform effect a second time.
            LastWerewolfTransformState[player] = false;

            MarkAzuPreviewDirty();

            if (!quiet && player == Player.m_localPlayer && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, L(LocTransformReturnMortal, ""));
            }
        }


        /// <summary>
        /// Runs on every update of a dead player, but starts the full cleanup only while form
        /// state, a pending entry, hidden renderers, saved animator modes or a remembered true
        /// state remain.
        /// </summary>
        private static void HandleDeathCleanup(Player player)
        {
            if (player == null)
                return;

            bool hasPendingWork = PendingWerewolfRevealTimes.ContainsKey(player) || PendingWerewolfDurations.ContainsKey(player);
            bool needsCleanup = hasPendingWork || IsTransformed(player) || HasWerewolfFormStatus(player) || HiddenRendererStates.ContainsKey(player) || SavedAnimatorCullingModes.ContainsKey(player) || (LastWerewolfTransformState.TryGetValue(player, out bool wasTransformed) && wasTransformed);

            if (needsCleanup)
                CleanupForPlayerLifecycle(player, "dead_update");
        }

        /// <summary>
        /// Deactivates quietly, catching and logging exceptions so that the cache clearing after it
        /// still runs, then drops this player's entries and purges destroyed keys; reason only
        /// labels the log line.
        /// </summary>
        private static void CleanupForPlayerLifecycle(Player player, string reason)
        {
            if (player == null)
                return;

            try
            {
                ForceDeactivate(player, quiet: true);
            }
            catch (System.Exception err)
            {
                Debug.LogWarning("[LNE Werewolf Transform] Cleanup ForceDeactivate failed: " + err.Message);
            }

            ClearPlayerCaches(player);
            CleanupDestroyedPlayerKeys();
            LogLifecycle("[LNE Werewolf Transform DIAG] Lifecycle cleanup | reason=" + reason + " | player=" + player.name);
        }

        /// <summary>
        /// Restores renderers and animators before forgetting them; if a restore throws, its entry
        /// is removed anyway. The HUD is torn down when it belonged to this player.
        /// </summary>
        private static void ClearPlayerCaches(Player player)
        {
            if (player == null)
                return;

            try
            {
                RestoreHumanRenderers(player);
            }
            catch
            {
                HiddenRendererStates.Remove(player);
            }

            try
            {
                RestoreAnimatorCullingModes(player);
            }
            catch
            {
                SavedAnimatorCullingModes.Remove(player);
            }

            LastWerewolfTransformState.Remove(player);
            PendingWerewolfRevealTimes.Remove(player);
            PendingWerewolfDurations.Remove(player);
            PendingWerewolfMoonForced.Remove(player);
            LastRaceVisualRefreshAttempt.Remove(player);
            LastSeenTransformSeq.Remove(player);
            LastTransformFxTime.Remove(player);
            HierarchyCaches.Remove(player);
            if (player == _transformHudOwner)
                DestroyTransformHud();
        }

        /// <summary>
        /// Applies the purge to every per-player dictionary; the scale cache, keyed by GameObject,
        /// is purged separately in CleanupWerewolfVisualScaleCache.
        /// </summary>
        private static void CleanupDestroyedPlayerKeys()
        {
            RemoveDestroyedPlayerKeys(HiddenRendererStates);
            RemoveDestroyedPlayerKeys(SavedAnimatorCullingModes);
            RemoveDestroyedPlayerKeys(LastWerewolfTransformState);
            RemoveDestroyedPlayerKeys(PendingWerewolfRevealTimes);
            RemoveDestroyedPlayerKeys(PendingWerewolfDurations);
            RemoveDestroyedPlayerKeys(PendingWerewolfMoonForced);
            RemoveDestroyedPlayerKeys(LastRaceVisualRefreshAttempt);
            RemoveDestroyedPlayerKeys(LastSeenTransformSeq);
            RemoveDestroyedPlayerKeys(LastTransformFxTime);
            RemoveDestroyedPlayerKeys(HierarchyCaches);
        }

        /// <summary>
        /// Removes keys that compare equal to null, which for a Unity object includes one that has
        /// been destroyed. The keys are collected first because a Dictionary cannot be changed
        /// while it is being enumerated, and no list is allocated when nothing matches.
        /// </summary>
        private static void RemoveDestroyedPlayerKeys<T>(Dictionary<Player, T> dictionary)
        {
            if (dictionary == null || dictionary.Count == 0)
                return;

            List<Player> toRemove = null;
            foreach (KeyValuePair<Player, T> pair in dictionary)
            {
                if (pair.Key != null)
                    continue;

                if (toRemove == null)
                    toRemove = new List<Player>();

                toRemove.Add(pair.Key);
            }

            if (toRemove == null)
                return;

            foreach (Player key in toRemove)
                dictionary.Remove(key);
        }

        /// <summary>
        /// Writes to the log only when WerewolfDebugLogs is set.
        /// </summary>
        private static void LogLifecycle(string message)
        {
            if (!WerewolfDebugLogs)
                return;

            Debug.Log(message);
        }
        /// <summary>
        /// An exception while the status effects are queried counts as not having the form effect.
        /// </summary>
        private static bool HasWerewolfFormStatus(Player player)
        {
            if (player == null || player.GetSEMan() == null)
                return false;

            try
            {
                return player.GetSEMan().HaveStatusEffect(WerewolfFormHash);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-applies form visuals for every player from the ZDO flag. Players with no race, no
        /// root and no flag are skipped, and dead players are passed to the death cleanup. Remote
        /// players show the beast through this loop, because only the owner writes the flag.
        /// </summary>
        private static void RefreshAllWerewolfVisuals()
        {
            List<Player> players = Player.GetAllPlayers();
            if (players == null)
                return;

            foreach (Player player in players)
            {
                if (player == null)
                    continue;

                if (player.IsDead())
                {
                    HandleDeathCleanup(player);
                    continue;
                }

                // Runs before the relevance test, so the sequence is tracked for every living
                // player.
                HandleTransformStartSignal(player);

                bool hasRace = HasWerewolfRace(player);
                bool hasRoot = HasWerewolfVisualRoot(player);
                bool transformed = IsTransformed(player);
                bool relevant = hasRace || hasRoot || transformed;

                if (!relevant)
                    continue;

                bool isWerewolf = transformed;

                // When the ZDO says transformed but no visual root exists yet, the race visual
                // controller is asked to build it before visibility is applied.
                if (isWerewolf && !hasRoot)
                {
                    TryRefreshRaceVisualController(player);
                    hasRoot = HasWerewolfVisualRoot(player);
                }

                // A change from true to false seen in the ZDO plays the detransform effect on this
                // client; for the local player ForceDeactivate has already stored false, so the
                // effect is not repeated.
                if (LastWerewolfTransformState.TryGetValue(player, out bool wasWerewolf) && wasWerewolf && !isWerewolf && !player.IsDead())
                {
                    PlayWerewolfDetransformFx(player);
                }

                LastWerewolfTransformState[player] = isWerewolf;

                // Applied again on every refresh, so renderers or animators changed by other code
                // are forced back; the cached lists keep the cost down.
                if (isWerewolf)
                {
                    ForceAnimatorsAlwaysAnimate(player);
                    SetWerewolfVisualVisible(player, true);
                    ExpandWerewolfBounds(player);
                    HideHumanRenderers(player);
                }
                else
                {
                    RestoreHumanRenderers(player);
                    SetWerewolfVisualVisible(player, false);
                    RestoreAnimatorCullingModes(player);
                }
            }
        }

        /// <summary>
        /// Plays the start aura for a remote player whose ZDO sequence has grown. The first value
        /// seen for a player is only stored, so a player met after a transform has started does not
        /// play it. A smaller value is adopted without an effect, so increments from that lower
        /// base are still noticed; for example, stored 4 and ZDO 1 stores 1, and a later 2 plays
        /// the aura.
        /// </summary>
        private static void HandleTransformStartSignal(Player player)
        {
            if (player == null)
                return;

            if (player.m_nview == null || !player.m_nview.IsValid())
                return;

            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null)
                return;

            int seq = zdo.GetInt(ZdoWerewolfTransformSeq, 0);
            if (!LastSeenTransformSeq.TryGetValue(player, out int lastSeq))
            {
                LastSeenTransformSeq[player] = seq;
                return;
            }

            if (seq > lastSeq)
            {
                LastSeenTransformSeq[player] = seq;

                // Para el jugador local el input ya disparó el mismo efecto; evitamos doble aura.
                if (player == Player.m_localPlayer)
                    return;

                PlayWerewolfTransformationPowerFx(player);
            }
            else if (seq < lastSeq)
            {
                LastSeenTransformSeq[player] = seq;
            }
        }

        /// <summary>
        /// Shows the HUD only for a living local player with the race and updates the icon tint,
        /// the active and cooldown fills, the timer and the key label.
        /// </summary>
        private static void UpdateTransformHud(Player player)
        {
            if (player == null || player.IsDead() || !HasWerewolfRace(player))
            {
                HideTransformHud();
                return;
            }

            EnsureTransformHud(player);
            if (_transformHudRoot == null)
                return;

            if (!_transformHudRoot.activeSelf)
                _transformHudRoot.SetActive(true);

            bool transformed = IsTransformed(player);
            float duration = transformed ? GetTransformRemaining(player) : 0f;
            // The cooldown is shown only while not transformed; while transformed, the timer shows
            // the remaining form time instead.
            float cooldown = transformed ? 0f : Mathf.Max(0f, _nextTransformTime - Time.time);

            if (_transformHudIcon != null)
            {
                // The icon is greyed out while the cooldown runs.
                _transformHudIcon.color = cooldown > 0f
                    ? new Color(0.72f, 0.72f, 0.72f, 0.88f)
                    : Color.white;
            }

            if (_transformHudActiveOverlay != null)
            {
                _transformHudActiveOverlay.enabled = transformed && duration > 0f;
                // Example: with a duration setting of 60 and 15 seconds left, the fill is 0.25;
                // the 0.1 floor stops a setting of 0 from dividing by zero.
                _transformHudActiveOverlay.fillAmount = transformed && duration > 0f
                    ? Mathf.Clamp01(duration / Mathf.Max(0.1f, GetTransformDuration(player)))
                    : 0f;
            }

            if (_transformHudCooldownOverlay != null)
            {
                // Example: with a cooldown of 180 and 45 seconds left, the fill is 0.25 and the
                // timer shows 45.
                _transformHudCooldownOverlay.fillAmount = cooldown > 0f
                    ? Mathf.Clamp01(cooldown / Mathf.Max(0.1f, GetTransformCooldown()))
                    : 0f;
            }

            bool moonForced = transformed && IsMoonForced(player);
            // int.MinValue + 1 marks the moon state and differs from int.MinValue, the
            // not-yet-drawn value, so the MOON text is written once on entering that state.
            // Otherwise remaining form time is shown first, then the cooldown, and 0 leaves the
            // timer blank.
            int timerValue = moonForced ? int.MinValue + 1 : (duration > 0f ? Mathf.CeilToInt(duration) : (cooldown > 0f ? Mathf.CeilToInt(cooldown) : 0));
            if (_transformHudTimerText != null && _transformHudLastTimerValue != timerValue)
            {
                _transformHudLastTimerValue = timerValue;
                _transformHudTimerText.text = moonForced ? "MOON" : (timerValue > 0 ? timerValue.ToString() : "");
            }

            KeyCode keyCode = GetTransformKey();
            if (_transformHudKeyText != null && _transformHudLastKey != keyCode)
            {
                _transformHudLastKey = keyCode;
                _transformHudKeyText.text = GetShortcutLabel(keyCode);
            }
        }

        /// <summary>
        /// Builds the HUD once per local player under Hud.instance, rebuilding it when the owner
        /// has changed; nothing is built while Hud.instance is missing, and UpdateTransformHud
        /// tries again each frame.
        /// </summary>
        private static void EnsureTransformHud(Player player)
        {
            if (_transformHudRoot != null && _transformHudOwner == player)
                return;

            if (_transformHudRoot != null)
                DestroyTransformHud();

            if (Hud.instance == null)
                return;

            _transformHudOwner = player;
            _transformHudRoot = new GameObject("LNE_WerewolfTransformHUD");
            _transformHudRoot.transform.SetParent(Hud.instance.transform, false);

            RectTransform rootRect = _transformHudRoot.AddComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.zero;
            rootRect.pivot = Vector2.zero;
            rootRect.sizeDelta = new Vector2(52f, 52f);
            // Anchored at the bottom-left corner of the Hud transform, 52 by 52 units, 135 units
            // right and 88 units up.
            rootRect.anchoredPosition = new Vector2(135f, 88f);

            GameObject iconObj = CreateStretchedHudObject(_transformHudRoot.transform, "Icon");
            _transformHudIcon = iconObj.AddComponent<Image>();
            _transformHudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(WerewolfFormIconFileName);
            _transformHudIcon.preserveAspect = true;
            _transformHudIcon.color = Color.white;

            // Children are drawn in the order they are created, so the overlays and the texts lie
            // above the icon.
            GameObject activeObj = CreateStretchedHudObject(_transformHudRoot.transform, "ActiveOverlay");
            _transformHudActiveOverlay = activeObj.AddComponent<Image>();
            _transformHudActiveOverlay.color = new Color(0.72f, 0.12f, 0.10f, 0.32f);
            _transformHudActiveOverlay.type = Image.Type.Filled;
            _transformHudActiveOverlay.fillMethod = Image.FillMethod.Radial360;
            _transformHudActiveOverlay.fillOrigin = (int)Image.Origin360.Top;
            // The fill starts at the top and shrinks counter-clockwise as the fill amount drops.
            _transformHudActiveOverlay.fillClockwise = false;
            _transformHudActiveOverlay.fillAmount = 0f;
            _transformHudActiveOverlay.enabled = false;

            GameObject cooldownObj = CreateStretchedHudObject(_transformHudRoot.transform, "CooldownOverlay");
            _transformHudCooldownOverlay = cooldownObj.AddComponent<Image>();
            _transformHudCooldownOverlay.color = new Color(0f, 0f, 0f, 0.72f);
            _transformHudCooldownOverlay.type = Image.Type.Filled;
            _transformHudCooldownOverlay.fillMethod = Image.FillMethod.Radial360;
            _transformHudCooldownOverlay.fillOrigin = (int)Image.Origin360.Top;
            _transformHudCooldownOverlay.fillClockwise = false;
            _transformHudCooldownOverlay.fillAmount = 0f;

            GameObject timerObj = CreateStretchedHudObject(_transformHudRoot.transform, "Timer");
            _transformHudTimerText = timerObj.AddComponent<Text>();
            ConfigureTransformHudText(_transformHudTimerText, 18, Color.white);

            // The key badge covers the lower right of the icon, from 57% to 100% across and the
            // bottom 38% upward.
            GameObject keyBadgeObj = new GameObject("KeyBadge");
            keyBadgeObj.transform.SetParent(_transformHudRoot.transform, false);
            RectTransform keyRect = keyBadgeObj.AddComponent<RectTransform>();
            keyRect.anchorMin = new Vector2(0.57f, 0f);
            keyRect.anchorMax = new Vector2(1f, 0.38f);
            keyRect.offsetMin = Vector2.zero;
            keyRect.offsetMax = Vector2.zero;

            Image badge = keyBadgeObj.AddComponent<Image>();
            badge.color = new Color(0f, 0f, 0f, 0.58f);

            GameObject keyObj = CreateStretchedHudObject(keyBadgeObj.transform, "Key");
            _transformHudKeyText = keyObj.AddComponent<Text>();
            ConfigureTransformHudText(_transformHudKeyText, 13, new Color(1f, 1f, 1f, 0.76f));

            // Starts inactive; UpdateTransformHud activates it when it is first shown.
            _transformHudRoot.SetActive(false);
        }

        /// <summary>
        /// Creates a child whose RectTransform exactly fills its parent.
        /// </summary>
        private static GameObject CreateStretchedHudObject(Transform parent, string name)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return obj;
        }

        /// <summary>
        /// Uses Unity's built-in Arial font and adds a dark outline one unit right and one unit
        /// down for contrast.
        /// </summary>
        private static void ConfigureTransformHudText(Text text, int fontSize, Color color)
        {
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.text = "";

            Outline outline = text.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.72f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Remaining form time in network time, never negative; 0 when there is no end time.
        /// Example: end 1060 at time 1045 gives 15.
        /// </summary>
        private static float GetTransformRemaining(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return 0f;

            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null)
                return 0f;

            float endTime = zdo.GetFloat(ZdoWerewolfEndTime, 0f);
            return endTime <= 0f ? 0f : Mathf.Max(0f, endTime - GetTimeSeconds());
        }

        /// <summary>
        /// Hides the HUD without destroying it, so it can reappear without being rebuilt.
        /// </summary>
        private static void HideTransformHud()
        {
            if (_transformHudRoot != null && _transformHudRoot.activeSelf)
                _transformHudRoot.SetActive(false);
        }

        /// <summary>
        /// Destroys the HUD and resets every cached reference and marker, so EnsureTransformHud
        /// builds it fresh next time.
        /// </summary>
        private static void DestroyTransformHud()
        {
            if (_transformHudRoot != null)
                UnityEngine.Object.Destroy(_transformHudRoot);

            _transformHudRoot = null;
            _transformHudIcon = null;
            _transformHudActiveOverlay = null;
            _transformHudCooldownOverlay = null;
            _transformHudTimerText = null;
            _transformHudKeyText = null;
            _transformHudOwner = null;
            _transformHudLastKey = KeyCode.None;
            _transformHudLastTimerValue = int.MinValue;
        }

        /// <summary>
        /// True when any status effect is the registered race effect or carries the race name
        /// regardless of case.
        /// </summary>
        private static bool HasWerewolfRace(Player player)
        {
            if (player == null || player.GetSEMan() == null)
                return false;

            foreach (StatusEffect statusEffect in player.GetSEMan().GetStatusEffects())
            {
                if (statusEffect == null)
                    continue;

                if (statusEffect == EffectRegister.werewolfRaceEffect)
                    return true;

                if (string.Equals(statusEffect.name, WerewolfRaceEffectName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The form state as written to the ZDO, the same on every client; false when the network
        /// view or the ZDO is missing.
        /// </summary>
        private static bool IsTransformed(Player player)
        {
            if (player == null)
                return false;

            ZNetView view = player.m_nview;
            if (view == null || !view.IsValid())
                return false;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return false;

            return zdo.GetBool(ZdoIsWerewolf, false);
        }

        /// <summary>
        /// Can trigger a throttled hierarchy search through GetWerewolfVisualRoots.
        /// </summary>
        private static bool HasWerewolfVisualRoot(Player player)
        {
            if (player == null)
                return false;

            return GetWerewolfVisualRoots(player).Count > 0;
        }

        /// <summary>
        /// Creates the cache the first time a player needs it.
        /// </summary>
        private static WerewolfHierarchyCache GetHierarchyCache(Player player)
        {
            if (!HierarchyCaches.TryGetValue(player, out WerewolfHierarchyCache cache))
            {
                cache = new WerewolfHierarchyCache();
                HierarchyCaches[player] = cache;
            }

            return cache;
        }

        /// <summary>
        /// Returns the cached roots while at least one is alive. With none cached, the hierarchy is
        /// searched at most every 0.5 seconds unless forceRefresh is set, and each search also
        /// rebuilds the visual renderer and skinned mesh lists under the roots it finds. The list
        /// returned is the cache's own.
        /// </summary>
        private static List<GameObject> GetWerewolfVisualRoots(Player player, bool forceRefresh = false)
        {
            if (player == null)
                return new List<GameObject>(0);

            WerewolfHierarchyCache cache = GetHierarchyCache(player);
            bool cached = false;

            // Walking backwards lets destroyed roots be removed inside the loop.
            for (int i = cache.Roots.Count - 1; i >= 0; i--)
            {
                GameObject cachedRoot = cache.Roots[i];
                if (cachedRoot == null)
                {
                    cache.Roots.RemoveAt(i);
                    continue;
                }

                cached = true;
            }

            if (!forceRefresh && cached)
                return cache.Roots;

            // Throttles the search for a player with no root, which is the usual case for players
            // not in beast form.
            if (!forceRefresh && Time.time < cache.NextMissingRootSearch)
                return cache.Roots;

            cache.NextMissingRootSearch = Time.time + 0.50f;
            cache.Roots.Clear();
            cache.VisualRenderers.Clear();
            cache.VisualSkinnedMeshes.Clear();
            cache.TransformScratch.Clear();
            // Inactive children are included, because a hidden root is inactive.
            player.GetComponentsInChildren(true, cache.TransformScratch);
            foreach (Transform t in cache.TransformScratch)
            {
                if (t == null)
                    continue;

                if (IsWerewolfVisualRootName(t.name))
                {
                    if (!cache.Roots.Contains(t.gameObject))
                        cache.Roots.Add(t.gameObject);
                }
            }

            foreach (GameObject root in cache.Roots)
            {
                if (root == null)
                    continue;

                cache.RendererScratch.Clear();
                root.GetComponentsInChildren(true, cache.RendererScratch);
                foreach (Renderer renderer in cache.RendererScratch)
                {
                    // The Contains check keeps a renderer under nested roots from being listed
                    // twice.
                    if (renderer == null || cache.VisualRenderers.Contains(renderer))
                        continue;

                    cache.VisualRenderers.Add(renderer);
                    if (renderer is SkinnedMeshRenderer skin)
                        cache.VisualSkinnedMeshes.Add(skin);
                }
            }

            return cache.Roots;
        }

        private static bool IsWerewolfVisualRootName(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
                return false;

            // Nunca uses string.Contains("lobo") para esto: coincidiría con otras razas
            // parecidas al hombre-lobo. Sólo el nombre exacto del root visual.
            string normalized = NormalizeUnityName(objectName);
            return string.Equals(normalized, WerewolfVisualRootName, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the name and drops a trailing "(Clone)"; for example "  LNE_Werewolf(Clone) "
        /// becomes "LNE_Werewolf", and a blank name becomes an empty string.
        /// </summary>
        private static string NormalizeUnityName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "";

            string clean = name.Trim();
            if (clean.EndsWith("(Clone)", System.StringComparison.OrdinalIgnoreCase))
                clean = clean.Substring(0, clean.Length - "(Clone)".Length).Trim();

            return clean;
        }

        /// <summary>
        /// Prefers the player's custom data, then the ZDO, and returns the normalized name, or an
        /// empty string when neither has a value.
        /// </summary>
        private static string GetSyncedRacePrefabName(Player player, ZDO zdo)
        {
            if (player != null && player.m_customData != null && player.m_customData.TryGetValue(ZdoCurrentRacePrefab, out string localValue) && !string.IsNullOrWhiteSpace(localValue))
                return NormalizeUnityName(localValue);

            if (zdo != null)
            {
                string zdoValue = zdo.GetString(ZdoCurrentRacePrefab, "");
                if (!string.IsNullOrWhiteSpace(zdoValue))
                    return NormalizeUnityName(zdoValue);
            }

            return "";
        }

        /// <summary>
        /// Only for a transformed player: writes the synced race name, or the default werewolf
        /// prefab name, and its stable hash as a string into the player's custom data.
        /// </summary>
        private static void EnsureWerewolfRaceCustomData(Player player)
        {
            if (player == null)
                return;

            if (!IsTransformed(player))
                return;

            string race = "";
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                    race = GetSyncedRacePrefabName(player, zdo);
            }

            if (string.IsNullOrWhiteSpace(race))
                race = WerewolfRacePrefabName;

            if (player.m_customData != null)
            {
                player.m_customData[ZdoCurrentRacePrefab] = race;
                player.m_customData[ZdoCurrentRaceHash] = race.GetStableHashCode().ToString();
            }
        }

        /// <summary>
        /// Runs at most once a second per player. It makes sure the custom data carry a race name,
        /// adds the race visual controller when the player lacks one, refreshes it, and forces a
        /// new hierarchy scan so that roots it created are found. Exceptions are swallowed so the
        /// update loop carries on.
        /// </summary>
        private static void TryRefreshRaceVisualController(Player player)
        {
            if (player == null)
                return;

            if (LastRaceVisualRefreshAttempt.TryGetValue(player, out float nextTry))
            {
                if (Time.time < nextTry)
                    return;
            }

            LastRaceVisualRefreshAttempt[player] = Time.time + 1.00f;

            try
            {
                EnsureWerewolfRaceCustomData(player);

                ObleTo.Systems.LNE_RaceVisualController controller = player.GetComponent<ObleTo.Systems.LNE_RaceVisualController>();
                if (controller == null)
                    controller = player.gameObject.AddComponent<ObleTo.Systems.LNE_RaceVisualController>();

                controller.Refresh();
                InvalidateHierarchyCache(player);
                GetWerewolfVisualRoots(player, true);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Activates or deactivates each werewolf root and sets its scale. When showing, every
        /// renderer under the roots is enabled with forceRenderingOff cleared, and skinned meshes
        /// are given updateWhenOffscreen and a large fixed bound.
        /// </summary>
        private static void SetWerewolfVisualVisible(Player player, bool visible)
        {
            if (player == null)
                return;

            List<GameObject> roots = GetWerewolfVisualRoots(player);
            WerewolfHierarchyCache cache = GetHierarchyCache(player);
            // Drops scale entries whose root has been destroyed.
            CleanupWerewolfVisualScaleCache();

            // La luna manda en forma. Este scale va sobre el root del visual lobo,
            // no sobre el Visual del jugador, para no tocar pos/equip ni arrastrar el cuerpo visible.
            // Cooldown normal no escala; sólo moonForced.
            float werewolfVisualScale = visible && IsMoonForced(player) ? GetMoonForcedVisualScale() : 1f;

            foreach (GameObject root in roots)
            {
                if (root == null)
                    continue;

                Vector3 originalScale;
                if (!OriginalWerewolfVisualScales.TryGetValue(root, out originalScale))
                {
                    originalScale = root.transform.localScale;
                    OriginalWerewolfVisualScales[root] = originalScale;
                }

                // Example: an original scale of (1,1,1) with a moon scale of 1.2 gives
                // (1.2,1.2,1.2); a later hide or a call that is not moon-forced sets it back to
                // (1,1,1), because the recorded original is the base.
                root.transform.localScale = originalScale * werewolfVisualScale;

                if (root.activeSelf != visible)
                    root.SetActive(visible);
            }

            // Mantiene el mesh visible globalmente mientras el parent esté activo.
            if (!visible)
                return;

            foreach (SkinnedMeshRenderer skin in cache.VisualSkinnedMeshes)
            {
                if (skin == null)
                    continue;

                skin.enabled = true;
                skin.forceRenderingOff = false;
                skin.updateWhenOffscreen = true;
                // A 20-unit cube around the mesh origin keeps the mesh from being culled when the
                // animated pose leaves its default bounds.
                skin.localBounds = new Bounds(Vector3.zero, new Vector3(20f, 20f, 20f));
            }

            foreach (Renderer renderer in cache.VisualRenderers)
            {
                if (renderer == null)
                    continue;

                renderer.enabled = true;
                renderer.forceRenderingOff = false;
            }
        }

        /// <summary>
        /// True when the renderer's own object or any ancestor carries the werewolf root name.
        /// </summary>
        private static bool IsWerewolfVisualRenderer(Renderer renderer)
        {
            if (renderer == null)
                return false;

            Transform current = renderer.transform;
            while (current != null)
            {
                if (IsWerewolfVisualRootName(current.name))
                    return true;

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Hides the human body renderers through forceRenderingOff while leaving them enabled.
        /// Each renderer's earlier state is saved only the first time, so repeated calls across
        /// refreshes keep the values from before hiding for RestoreHumanRenderers. The renderer
        /// list is rescanned at most once a second, or whenever it is empty.
        /// </summary>
        private static void HideHumanRenderers(Player player)
        {
            if (player == null)
                return;

            if (!HiddenRendererStates.TryGetValue(player, out Dictionary<Renderer, RendererState> saved))
            {
                saved = new Dictionary<Renderer, RendererState>();
                HiddenRendererStates[player] = saved;
            }

            WerewolfHierarchyCache cache = GetHierarchyCache(player);
            if (cache.HumanBodyRenderers.Count == 0 || Time.time >= cache.NextHumanRendererRefresh)
            {
                cache.NextHumanRendererRefresh = Time.time + 1.00f;
                cache.HumanBodyRenderers.Clear();
                cache.RendererScratch.Clear();
                player.GetComponentsInChildren(true, cache.RendererScratch);
                foreach (Renderer renderer in cache.RendererScratch)
                {
                    if (renderer == null || IsWerewolfVisualRenderer(renderer))
                        continue;

                    if (!IsPlayerBodyRenderer(renderer))
                        continue;

                    cache.HumanBodyRenderers.Add(renderer);
                }
            }

            foreach (Renderer renderer in cache.HumanBodyRenderers)
            {
                if (renderer == null)
                    continue;

                if (!saved.ContainsKey(renderer))
                {
                    saved[renderer] = new RendererState
                    {
                        Enabled = renderer.enabled,
                        ForceRenderingOff = renderer.forceRenderingOff
                    };
                }

                renderer.enabled = true;
                renderer.forceRenderingOff = true;

                if (renderer is SkinnedMeshRenderer skin)
                    skin.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Accepts only known body renderer names in known places. Example: a renderer named "body"
        /// at path "Player(Clone)/Visual/body" lowercases to "player(clone)/visual/body", which
        /// contains "/visual/body" and matches.
        /// </summary>
        private static bool IsPlayerBodyRenderer(Renderer renderer)
        {
            if (renderer == null)
                return false;

            string rendererName = renderer.name.ToLowerInvariant();
            string path = GetTransformPath(renderer.transform).ToLowerInvariant();

            // No usar "contains" genéricos en todo body_ porque "somebody_logo" o similares
            // podrían colarse como cuerpo visible. Sólo renderers humanos conocidos.
            if (rendererName == "body" && path.Contains("/visual/body"))
                return true;

            if (rendererName == "bodyfem" && path.Contains("/visual/bodyfem"))
                return true;

            if ((rendererName == "body" || rendererName == "bodyfem") && path.Contains("/attach_skin"))
                return true;

            if (rendererName == "body_male")
                return true;

            if (rendererName == "body_female")
                return true;

            return false;
        }


        /// <summary>
        /// Puts back the saved enabled and forceRenderingOff values, skipping destroyed renderers,
        /// and removes the entry; nothing changes when the player has no entry.
        /// </summary>
        private static void RestoreHumanRenderers(Player player)
        {
            if (player == null)
                return;

            if (!HiddenRendererStates.TryGetValue(player, out Dictionary<Renderer, RendererState> saved))
                return;

            foreach (KeyValuePair<Renderer, RendererState> pair in saved)
            {
                if (pair.Key == null)
                    continue;

                pair.Key.enabled = pair.Value.Enabled;
                pair.Key.forceRenderingOff = pair.Value.ForceRenderingOff;
            }

            HiddenRendererStates.Remove(player);
        }

        /// <summary>
        /// Enables every animator under the player at speed 1 with AlwaysAnimate culling, saving
        /// the first culling mode seen for each. The animator list is rescanned at most once a
        /// second, or whenever it is empty.
        /// </summary>
        private static void ForceAnimatorsAlwaysAnimate(Player player)
        {
            if (player == null)
                return;

            if (!SavedAnimatorCullingModes.TryGetValue(player, out Dictionary<Animator, AnimatorCullingMode> saved))
            {
                saved = new Dictionary<Animator, AnimatorCullingMode>();
                SavedAnimatorCullingModes[player] = saved;
            }

            WerewolfHierarchyCache cache = GetHierarchyCache(player);
            if (cache.Animators.Count == 0 || Time.time >= cache.NextAnimatorRefresh)
            {
                cache.NextAnimatorRefresh = Time.time + 1.00f;
                cache.Animators.Clear();
                player.GetComponentsInChildren(true, cache.Animators);
            }

            foreach (Animator animator in cache.Animators)
            {
                if (animator == null)
                    continue;

                if (!saved.ContainsKey(animator))
                    saved[animator] = animator.cullingMode;

                animator.enabled = true;
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
        }

        /// <summary>
        /// Puts back the saved culling modes, skipping destroyed animators, and removes the entry.
        /// </summary>
        private static void RestoreAnimatorCullingModes(Player player)
        {
            if (player == null)
                return;

            if (!SavedAnimatorCullingModes.TryGetValue(player, out Dictionary<Animator, AnimatorCullingMode> saved))
                return;

            foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in saved)
            {
                if (pair.Key == null)
                    continue;

                pair.Key.cullingMode = pair.Value;
            }

            SavedAnimatorCullingModes.Remove(player);
        }


        /// <summary>
        /// The configured value is clamped to 1.0–1.5, so 2.0 becomes 1.5; without the setting 1.10
        /// is used.
        /// </summary>
        private static float GetMoonForcedVisualScale()
        {
            if (LNE_RaceServerConfig.WerewolfMoonBeastVisualScale != null)
                return Mathf.Clamp(LNE_RaceServerConfig.WerewolfMoonBeastVisualScale.Value, 1.0f, 1.5f);

            return 1.10f; // Crecimiento leve sin romper body/equip.
        }

        /// <summary>
        /// Re-applies visibility, so a changed scale setting takes effect on a player who is both
        /// transformed and moon-forced.
        /// </summary>
        internal static void RefreshMoonForcedVisualScale(Player player)
        {
            if (player == null || !IsMoonForced(player) || !IsTransformed(player))
                return;

            SetWerewolfVisualVisible(player, true);
        }

        private static void CleanupWerewolfVisualScaleCache()
        {
            if (OriginalWerewolfVisualScales.Count == 0)
                return;

            List<GameObject> destroyed = null;
            foreach (KeyValuePair<GameObject, Vector3> pair in OriginalWerewolfVisualScales)
            {
                if (pair.Key != null)
                    continue;

                if (destroyed == null)
                    destroyed = new List<GameObject>();

                destroyed.Add(pair.Key);
            }

            if (destroyed == null)
                return;

            foreach (GameObject key in destroyed)
                OriginalWerewolfVisualScales.Remove(key);
        }

        /// <summary>
        /// Calls GetWerewolfVisualRoots so the cached skinned mesh list is filled, then gives each
        /// mesh the same 20-unit bounds as SetWerewolfVisualVisible.
        /// </summary>
        private static void ExpandWerewolfBounds(Player player)
        {
            if (player == null)
                return;

            List<GameObject> roots = GetWerewolfVisualRoots(player);
            WerewolfHierarchyCache cache = GetHierarchyCache(player);

            foreach (SkinnedMeshRenderer renderer in cache.VisualSkinnedMeshes)
            {
                if (renderer == null)
                    continue;

                renderer.updateWhenOffscreen = true;
                renderer.localBounds = new Bounds(Vector3.zero, new Vector3(20f, 20f, 20f));
            }
        }


        /// <summary>
        /// Clears the cached results and zeroes every deadline, so the next lookup of each kind
        /// scans again; the scratch buffers are left as they are, and players without a cache are
        /// skipped.
        /// </summary>
        private static void InvalidateHierarchyCache(Player player)
        {
            if (player == null || !HierarchyCaches.TryGetValue(player, out WerewolfHierarchyCache cache))
                return;

            cache.Roots.Clear();
            cache.VisualRenderers.Clear();
            cache.VisualSkinnedMeshes.Clear();
            cache.HumanBodyRenderers.Clear();
            cache.Animators.Clear();
            cache.NextMissingRootSearch = 0f;
            cache.NextHumanRendererRefresh = 0f;
            cache.NextAnimatorRefresh = 0f;
        }

        /// <summary>
        /// Debounced to one aura per player every 2 seconds, so several start paths firing close
        /// together play it once. It plays the power animation and spawns the activation effect at
        /// the player's center.
        /// </summary>
        private static void PlayWerewolfTransformationPowerFx(Player player)
        {
            if (player == null)
                return;

            if (LastTransformFxTime.TryGetValue(player, out float lastFx))
            {
                if (Time.time - lastFx < 2.0f)
                    return;
            }

            LastTransformFxTime[player] = Time.time;
            TryPlayGuardianPowerAnimation(player);
            TrySpawnEffectPrefab(GuardianPowerFxPrefabName, player.GetCenterPoint(), player.transform.rotation);
        }

        /// <summary>
        /// Plays the aura and returns how long it lasts: clip length plus 0.05, clamped to 0.65–3
        /// seconds, or 1.15 when no clip is found. Example: a length of 1.4 gives 1.45, and 0.3
        /// gives 0.65.
        /// </summary>
        internal static float PlayTransformationAnimationAndFx(Player player)
        {
            PlayWerewolfTransformationPowerFx(player);

            AnimationClip clip = FindAnimationClipByName(GuardianPowerClipName);
            return clip != null ? Mathf.Clamp(clip.length + 0.05f, 0.65f, 3.0f) : 1.15f;
        }

        /// <summary>
        /// Tries three ways in turn, each guarded by its own catch: the trigger on the character's
        /// m_zanim field through reflection, the trigger or a matching state on the Visual
        /// Animator, and a playable graph with the clip. More than one of them can take effect.
        /// </summary>
        private static void TryPlayGuardianPowerAnimation(Player player)
        {
            if (player == null)
                return;

            try
            {
                // The binding flags find the field whether it is public or not.
                System.Reflection.FieldInfo animField = typeof(Character).GetField("m_zanim", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (animField != null)
                {
                    object zanim = animField.GetValue(player);
                    if (zanim != null)
                    {
                        System.Reflection.MethodInfo setTrigger = zanim.GetType().GetMethod("SetTrigger", new System.Type[] { typeof(string) });
                        if (setTrigger != null)
                            setTrigger.Invoke(zanim, new object[] { GuardianPowerTriggerName });
                    }
                }
            }
            catch
            {
                // Si ZAnim no expone la API en esta versión, caemos a Animator/Playables.
            }

            Animator visualAnimator = GetMainVisualAnimator(player);
            if (visualAnimator != null)
            {
                // Forzamos el Animator activo, a velocidad normal y sin culling,
                // para que el clip no se reproduzca en cámara lenta.
                try
                {
                    visualAnimator.enabled = true;
                    visualAnimator.speed = 1f;
                    visualAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                    // Si el Animator tiene un trigger con ese nombre, lo usamos como ruta limpia.
                    if (AnimatorHasParameter(visualAnimator, GuardianPowerTriggerName, AnimatorControllerParameterType.Trigger))
                    {
                        visualAnimator.ResetTrigger(GuardianPowerTriggerName);
                        visualAnimator.SetTrigger(GuardianPowerTriggerName);
                    }

                    TryCrossFadeAnimatorState(visualAnimator, GuardianPowerTriggerName);
                }
                catch
                {
                    // Seguimos con PlayableGraph si este Animator no permite el trigger/state directo.
                }
            }

            TryPlayGuardianPowerClipWithPlayable(player);
        }

        /// <summary>
        /// Tries the name as given, then with "Base Layer." and with "Base." prefixed, on each
        /// layer in order, and crossfades over 0.05 seconds to the first state that exists.
        /// </summary>
        private static bool TryCrossFadeAnimatorState(Animator animator, string stateName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
                return false;

            string[] stateCandidates = new string[]
            {
                stateName,
                "Base Layer." + stateName,
                "Base." + stateName
            };

            try
            {
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    foreach (string candidate in stateCandidates)
                    {
                        int hash = Animator.StringToHash(candidate);
                        if (!animator.HasState(layer, hash))
                            continue;

                        animator.CrossFadeInFixedTime(hash, 0.05f, layer);
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Plays the clip on the Visual Animator through a temporary graph that advances with game
        /// time; a destroyer object receives the graph with the clip length, at least 0.1 seconds.
        /// Returns false without a clip or an animator, or on an exception.
        /// </summary>
        private static bool TryPlayGuardianPowerClipWithPlayable(Player player)
        {
            if (player == null)
                return false;

            AnimationClip clip = FindAnimationClipByName(GuardianPowerClipName);
            if (clip == null)
                return false;

            Animator animator = GetMainVisualAnimator(player);
            if (animator == null)
                return false;

            try
            {
                animator.enabled = true;
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // The graph name includes the player ID, so graphs made for different players can
                // be told apart.
                UnityEngine.Playables.PlayableGraph graph = UnityEngine.Playables.PlayableGraph.Create("LNE_WerewolfGuardianPowerGraph_" + player.GetPlayerID().ToString());
                graph.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.GameTime);

                UnityEngine.Animations.AnimationClipPlayable clipPlayable = UnityEngine.Animations.AnimationClipPlayable.Create(graph, clip);
                clipPlayable.SetApplyFootIK(true);
                clipPlayable.SetTime(0.0);
                clipPlayable.SetSpeed(1.0);

                UnityEngine.Animations.AnimationPlayableOutput output = UnityEngine.Animations.AnimationPlayableOutput.Create(graph, "LNE_WerewolfGuardianPowerOutput", animator);
                output.SetSourcePlayable(clipPlayable);

                graph.Play();
                CreatePlayableGraphDestroyer(graph, Mathf.Max(0.1f, clip.length));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a separate GameObject whose component is given the graph and its lifetime.
        /// </summary>
        private static void CreatePlayableGraphDestroyer(UnityEngine.Playables.PlayableGraph graph, float duration)
        {
            GameObject destroyer = new GameObject("LNE_PlayableGraphDestroyer");
            LNE_PlayableGraphDestroyer component = destroyer.AddComponent<LNE_PlayableGraphDestroyer>();
            component.Init(graph, duration);
        }

        /// <summary>
        /// Searches every loaded animation clip by normalized name regardless of case, then the
        /// clips referenced by loaded controllers, and returns the first match or null. Both
        /// searches walk all loaded objects on every call.
        /// </summary>
        private static AnimationClip FindAnimationClipByName(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName))
                return null;

            AnimationClip[] loadedClips = Resources.FindObjectsOfTypeAll<AnimationClip>();
            foreach (AnimationClip clip in loadedClips)
            {
                if (clip == null)
                    continue;

                if (string.Equals(NormalizeUnityName(clip.name), NormalizeUnityName(clipName), System.StringComparison.OrdinalIgnoreCase))
                    return clip;
            }

            RuntimeAnimatorController[] controllers = Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>();
            foreach (RuntimeAnimatorController controller in controllers)
            {
                if (controller == null || controller.animationClips == null)
                    continue;

                foreach (AnimationClip clip in controller.animationClips)
                {
                    if (clip == null)
                        continue;

                    if (string.Equals(NormalizeUnityName(clip.name), NormalizeUnityName(clipName), System.StringComparison.OrdinalIgnoreCase))
                        return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Instantiates a registered ZNetScene prefab; returns false when the name is blank, the
        /// scene is missing or the prefab is unknown.
        /// </summary>
        private static bool TrySpawnEffectPrefab(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return false;

            if (ZNetScene.instance == null)
                return false;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
                return false;

            UnityEngine.Object.Instantiate(prefab, position, rotation);
            return true;
        }

        /// <summary>
        /// Spawns the fenring death visual and sound prefabs at the player's center as the
        /// detransform effect.
        /// </summary>
        private static void PlayWerewolfDetransformFx(Player player)
        {
            if (player == null)
                return;

            Vector3 pos = player.GetCenterPoint();
            Quaternion rot = player.transform.rotation;
            SpawnEffectPrefab(FenringDeathVfxPrefabName, pos, rot, null);
            SpawnEffectPrefab(FenringDeathSfxPrefabName, pos, rot, null);
        }

        /// <summary>
        /// Works like TrySpawnEffectPrefab but takes an optional parent, keeping the world position
        /// when it parents, and reports no result.
        /// </summary>
        private static void SpawnEffectPrefab(string prefabName, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return;

            GameObject prefab = null;
            if (ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(prefabName);

            if (prefab == null)
                return;

            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (parent != null)
                spawned.transform.SetParent(parent, true);

            // ZNetScene limpia sus propios efectos. No uses Destroy manual sobre efectos vivos del ZNetScene;
            // ahí es donde explota inDestroySafe / "Attempted to destroy a Z Network Scene object".
        }

        /// <summary>
        /// Prefers the Animator on the direct child named "Visual", then any Animator under the
        /// player whose object is named "Visual", or returns null.
        /// </summary>
        private static Animator GetMainVisualAnimator(Player player)
        {
            if (player == null)
                return null;

            Transform visual = player.transform.Find("Visual");
            if (visual != null)
            {
                Animator visualAnimator = visual.GetComponent<Animator>();
                if (visualAnimator != null)
                    return visualAnimator;
            }

            Animator[] animators = player.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                if (animator == null)
                    continue;

                if (string.Equals(animator.name, "Visual", System.StringComparison.OrdinalIgnoreCase))
                    return animator;
            }

            return null;
        }


        /// <summary>
        /// Looks for a parameter of the given type by name regardless of case; a failure while
        /// reading the parameters counts as absent.
        /// </summary>
        private static bool AnimatorHasParameter(Animator animator, string parameterName, AnimatorControllerParameterType type)
        {
            if (animator == null || string.IsNullOrWhiteSpace(parameterName))
                return false;

            AnimatorControllerParameter[] parameters;
            try
            {
                parameters = animator.parameters;
            }
            catch
            {
                return false;
            }

            if (parameters == null)
                return false;

            foreach (AnimatorControllerParameter parameter in parameters)
            {
                if (parameter == null)
                    continue;

                if (parameter.type != type)
                    continue;

                if (string.Equals(parameter.name, parameterName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Exceptions from the preview bridge are ignored.
        /// </summary>
        private static void MarkAzuPreviewDirty()
        {
            try
            {
                ObleTo.Systems.LNE_AzuEPIPreviewBridge.MarkPreviewDirty();
            }
            catch
            {
                // El preview es sólo estética.
            }
        }

        /// <summary>
        /// Localizes a key and falls back when Localization is missing, throws, returns a blank, or
        /// returns the key unchanged, which counts as untranslated; with a null fallback the key
        /// itself is returned.
        /// </summary>
        private static string L(string key, string fallback)
        {
            if (string.IsNullOrWhiteSpace(key))
                return fallback ?? "";

            try
            {
                if (Localization.instance != null)
                {
                    string translated = Localization.instance.Localize(key);
                    if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, System.StringComparison.OrdinalIgnoreCase))
                        return translated;
                }
            }
            catch
            {
                // fallback below
            }

            return fallback ?? key;
        }

        /// <summary>
        /// Formats the localized text with args; a format exception returns the unformatted text.
        /// Example: "{0}s" with "30" gives "30s".
        /// </summary>
        private static string LF(string key, string fallback, params object[] args)
        {
            string format = L(key, fallback);
            try
            {
                if (args != null && args.Length > 0)
                    return string.Format(format, args);
            }
            catch
            {
                // Si algún fallback antiguo no tiene placeholders, no petar el HUD.
            }

            return format;
        }

        /// <summary>
        /// Builds a slash-separated path from the root down to t, for example "Player/Visual/body";
        /// returns "NULL" for null.
        /// </summary>
        private static string GetTransformPath(Transform t)
        {
            if (t == null)
                return "NULL";

            string path = t.name;
            Transform current = t.parent;
            while (current != null)
            {
                path = current.name + "/" + path;
                current = current.parent;
            }

            return path;
        }

        /// <summary>
        /// Ignores the key while chat has focus or the console or a text input is open, so typing
        /// does not transform the player; uses the configured shortcut, or V when no setting
        /// exists.
        /// </summary>
        private static bool WasTransformKeyPressed()
        {
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible())
                return false;

            if (LNE_RaceServerConfig.WerewolfTransformKey != null)
                return LNE_RaceServerConfig.WerewolfTransformKey.Value.IsDown();

            return Input.GetKeyDown(KeyCode.V);
        }

        /// <summary>
        /// Only the shortcut's main key is returned, so modifiers never reach the HUD label.
        /// </summary>
        private static KeyCode GetTransformKey()
        {
            return LNE_RaceServerConfig.WerewolfTransformKey != null ? LNE_RaceServerConfig.WerewolfTransformKey.Value.MainKey : KeyCode.V;
        }

        /// <summary>
        /// Example: Alpha5 becomes "5", and V stays "V".
        /// </summary>
        private static string GetShortcutLabel(KeyCode key)
        {
            // El HUD usa una letra simple para que encaje con los demás atajos de raza,
            // pero el combo real sigue viniendo del .cfg y puede incluir Ctrl/Shift/Alt.
            string text = key.ToString();
            if (text.StartsWith("Alpha", System.StringComparison.Ordinal))
                text = text.Substring("Alpha".Length);

            return text;
        }

        /// <summary>
        /// The configured duration, 60 seconds without a setting, is passed to the moon curse
        /// system, and its result is the duration used.
        /// </summary>
        private static float GetTransformDuration(Player player)
        {
            float configured = LNE_RaceServerConfig.WerewolfTransformDuration != null
                ? LNE_RaceServerConfig.WerewolfTransformDuration.Value
                : 60f;

            return LNE_WerewolfMoonCurseSystem.GetVoluntaryTransformDuration(player, configured);
        }

        /// <summary>
        /// Matches any selected language name that contains "span" regardless of case, such as
        /// "Spanish"; false on any exception.
        /// </summary>
        private static bool IsSpanishLanguage()
        {
            try
            {
                string lang = Localization.instance?.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(lang) &&
                       lang.IndexOf("span", System.StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Configured cooldown in seconds, 180 without a setting, used without clamping.
        /// </summary>
        private static float GetTransformCooldown()
        {
            return LNE_RaceServerConfig.WerewolfTransformCooldown != null
                ? LNE_RaceServerConfig.WerewolfTransformCooldown.Value
                : 180f;
        }

        /// <summary>
        /// Configured delay clamped to 0–3 seconds, so 5 becomes 3; 0.65 without a setting.
        /// </summary>
        private static float GetTransformRevealDelay()
        {
            return LNE_RaceServerConfig.WerewolfTransformRevealDelay != null
                ? Mathf.Clamp(LNE_RaceServerConfig.WerewolfTransformRevealDelay.Value, 0f, 3f)
                : 0.65f;
        }

        /// <summary>
        /// Uses ZNet time as a float when ZNet exists, so end times written by one client mean the
        /// same on the others; otherwise falls back to Time.time.
        /// </summary>
        private static float GetTimeSeconds()
        {
            if (ZNet.instance != null)
                return (float)ZNet.instance.GetTimeSeconds();

            return Time.time;
        }
    }
}
