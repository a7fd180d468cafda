/*
 * Finds an AnimationClip by a list of candidate names and plays it once on a player's Humanoid
 * animator, blended over the animator's live controller. FindClip searches the plugin bundle, then
 * every loaded clip, caching hits and throttling repeated misses in static dictionaries. Play
 * finds the "Visual" animator and hands the clip to a runner component kept on that animator's
 * GameObject. The runner builds a PlayableGraph with the controller on mixer input 0 and the clip
 * on input 1, optionally masked to the upper body. Each frame it fades input 1's weight, copies
 * locomotion parameters, and tears the graph down at the end or on cancel, restoring the
 * animator's culling and speed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ObleTo
{
    /// <summary>
    /// Helpers for playing a clip onto a Humanoid character for ONE gesture.
    ///
    /// The clip is played through a PlayableGraph that feeds the Animator's own
    /// controller plus a one-shot layer on top, either masked to the upper body
    /// or over the whole body.
    /// </summary>
    internal static class LNE_RaceOneShotAnimation
    {
        /// <summary>
        /// Successful lookups, keyed by the joined names; a cached clip that Unity has destroyed
        /// compares as null and triggers a fresh search.
        /// </summary>
        private static readonly Dictionary<string, AnimationClip> Found =
            new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Earliest Time.time at which a key may be searched again.
        /// </summary>
        private static readonly Dictionary<string, float> RetryAt =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys already warned about, so each missing clip is logged once per session.
        /// </summary>
        private static readonly HashSet<string> Warned =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private const string BundleName = "obleto";
        private const string BundleFolder = "assets";
        private const float RetrySeconds = 10f;
        /// <summary>
        /// Filled from the bundle on first need and reused for every later key; if LoadAllAssets
        /// throws it stays null and is tried again next time.
        /// </summary>
        private static AnimationClip[] _bundleClips;
        /// <summary>
        /// Built lazily by UpperBodyMask and shared by every upper-body play.
        /// </summary>
        private static AvatarMask _upperBody;
        private static bool _warnedNotHuman;

        /// <summary>
        /// Look up a clip by any of the given names, first in the plugin's asset
        /// bundle and then among the clips already loaded.
        /// </summary>
        internal static AnimationClip FindClip(params string[] names)
        {
            if (names == null || names.Length == 0) return null;
            // The comparer ignores case, so "Wave|Bow" and "wave|bow" share an entry, but order
            // matters: ("A","B") and ("B","A") are different keys.
            string key = string.Join("|", names);
            if (Found.TryGetValue(key, out AnimationClip cached) && cached != null)
                return cached;
            // Example: a search at Time.time 3 sets the retry time to 13, so calls before 13
            // return null without searching.
            if (RetryAt.TryGetValue(key, out float retryAt) && Time.time < retryAt)
                return null;
            // Set before searching, so a found clip also gets an entry; that does no harm because
            // Found is checked first.
            RetryAt[key] = Time.time + RetrySeconds;

            AnimationClip clip = null;

            AssetBundle bundle = null;
            // Any exception from registration is swallowed; a null bundle skips straight to the
            // loaded-clip fallback.
            try { bundle = ItemManager.PrefabManager.RegisterAssetBundle(BundleName, BundleFolder); }
            catch { }
            if (bundle != null)
            {
                // Names are tried in the order given and the first one that loads wins.
                for (int i = 0; i < names.Length && clip == null; i++)
                {
                    try { clip = bundle.LoadAsset<AnimationClip>(names[i]); }
                    catch { clip = null; }
                }

                // If no clip loads by its exact name, match over all clips in the bundle.
                if (clip == null)
                {
                    try
                    {
                        if (_bundleClips == null) _bundleClips = bundle.LoadAllAssets<AnimationClip>();
                    }
                    catch { }
                    // MatchByName returns null when the array is null.
                    clip = MatchByName(_bundleClips, names);
                }
            }

            // Fall back to clips that are already loaded.
            if (clip == null)
            {
                // FindObjectsOfTypeAll covers every clip in memory, not only those from this
                // bundle.
                try { clip = MatchByName(Resources.FindObjectsOfTypeAll<AnimationClip>(), names); }
                catch { }
            }

            if (clip != null)
            {
                Found[key] = clip;
                // The log names the first alias even when a later alias produced the match.
                Debug.Log($"[LNE Animaciones] '{names[0]}' usa el clip '{clip.name}' ({clip.length:0.00} s).");
            }
            else if (Warned.Add(key))
            {
                // HashSet.Add returns false for a key already present, which suppresses repeat
                // warnings.
                Debug.LogWarning($"[LNE Animaciones] No está la animación '{names[0]}' en el AssetBundle " +
                                 $"'{BundleName}': la habilidad funciona igual, sin animación.");
            }
            return clip;
        }

        // Exact match over normalized names (lowercase, letters/digits only), so
        // "Left_Strafing_Slow" never picks up "Walk_Left_Strafing_Slow_No_Root".
        private static AnimationClip MatchByName(AnimationClip[] clips, string[] names)
        {
            if (clips == null) return null;
            foreach (string name in names)
            {
                // Names that normalize to empty, such as null or "__", are skipped so they cannot
                // match a clip whose normalized name is also empty.
                string wanted = Normalize(name);
                if (wanted.Length == 0) continue;
                // Names form the outer loop, so an earlier name beats an earlier clip in the
                // array.
                foreach (AnimationClip c in clips)
                    if (c != null && Normalize(c.name) == wanted) return c;
            }
            return null;
        }

        private static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Example: "Left_Strafing_Slow" becomes "leftstrafingslow".
            var sb = new StringBuilder(name.Length);
            foreach (char ch in name)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        internal static Animator FindAnimator(Player player)
        {
            if (player == null) return null;
            try
            {
                // First tries a direct child named "Visual" carrying the Animator.
                Transform visual = player.transform.Find("Visual");
                Animator animator = visual != null ? visual.GetComponent<Animator>() : null;
                if (animator != null) return animator;

                // Falls back to every descendant, inactive ones included, whose name equals
                // "Visual" ignoring case.
                foreach (Animator candidate in player.GetComponentsInChildren<Animator>(true))
                    if (candidate != null && string.Equals(candidate.name, "Visual", StringComparison.OrdinalIgnoreCase))
                        return candidate;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Plays <paramref name="clip"/> once, blending over the player's live
        /// controller. <paramref name="upperBody"/> restricts the clip to the
        /// upper body.
        /// </summary>
        internal static bool Play(Player player, AnimationClip clip,
                                  bool upperBody, float speed = 1.0f,
                                  float fadeIn = 0.15f, float fadeOut = 0.25f,
                                  bool cancelOnAction = true)
        {
            if (player == null || clip == null) return false;
            Animator animator = FindAnimator(player);
            if (animator == null || animator.runtimeAnimatorController == null ||
                !animator.isActiveAndEnabled)
                return false;
            // Only Humanoid animators are accepted; the upper-body mask works on humanoid body
            // parts.
            if (!animator.isHuman)
            {
                if (!_warnedNotHuman)
                {
                    _warnedNotHuman = true;
                    Debug.LogWarning("[LNE Animaciones] El Animator del player no es Humanoid: no se pueden reproducir clips Humanoid.");
                }
                return false;
            }

            // One runner per animator GameObject, reused; its Play stops the current one-shot
            // first, so a new gesture replaces the old one.
            var runner = animator.GetComponent<LNE_OneShotAnimationRunner>();
            if (runner == null) runner = animator.gameObject.AddComponent<LNE_OneShotAnimationRunner>();
            // A null mask leaves the clip layer covering the whole body.
            return runner.Play(animator, player, clip,
                upperBody ? UpperBodyMask() : null, speed, fadeIn, fadeOut, cancelOnAction);
        }

        internal static bool IsPlaying(Player player)
        {
            Animator animator = FindAnimator(player);
            var runner = animator != null ? animator.GetComponent<LNE_OneShotAnimationRunner>() : null;
            // False when there is no animator or no runner yet.
            return runner != null && runner.IsPlaying;
        }

        internal static void Stop(Player player)
        {
            Animator animator = FindAnimator(player);
            var runner = animator != null ? animator.GetComponent<LNE_OneShotAnimationRunner>() : null;
            if (runner != null) runner.StopNow();
        }

        // A body-only mask: every humanoid body part OFF except body, head, arms,
        // fingers and hand IK, so the clip drives just the upper body while the
        // controller keeps driving the legs.
        private static AvatarMask UpperBodyMask()
        {
            if (_upperBody != null) return _upperBody;
            var mask = new AvatarMask { name = "LNE_OneShotUpperBody" };
            // Turns off every part from Root up to, but not including, LastBodyPart, so legs and
            // root start disabled.
            for (int i = (int)AvatarMaskBodyPart.Root; i < (int)AvatarMaskBodyPart.LastBodyPart; i++)
            {
                try { mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false); } catch { }
            }
            foreach (AvatarMaskBodyPart part in new[] { AvatarMaskBodyPart.Body, AvatarMaskBodyPart.Head,
                                                        AvatarMaskBodyPart.LeftArm, AvatarMaskBodyPart.RightArm,
                                                        AvatarMaskBodyPart.LeftFingers, AvatarMaskBodyPart.RightFingers,
                                                        AvatarMaskBodyPart.LeftHandIK, AvatarMaskBodyPart.RightHandIK })
            {
                try { mask.SetHumanoidBodyPartActive(part, true); } catch { }
            }
            // Cached, so the mask is built once.
            _upperBody = mask;
            return mask;
        }
    }

    /// <summary>
    /// Plays one clip on its own PlayableGraph bound to the host animator: the
    /// animator's controller on the base layer and the clip on an override layer
    /// whose weight fades in and out.
    /// </summary>
    internal sealed class LNE_OneShotAnimationRunner : MonoBehaviour
    {
        // Locomotion parameters are copied from the host animator into the
        // controller playable every frame.
        private static readonly HashSet<int> LocomotionHashes = new HashSet<int>
        {
            Animator.StringToHash("onGround"),
            Animator.StringToHash("inWater"),
            Animator.StringToHash("forward_speed"),
            Animator.StringToHash("sideway_speed"),
            Animator.StringToHash("turn_speed"),
            Animator.StringToHash("speed"),
            Animator.StringToHash("moving"),
            Animator.StringToHash("crouching"),
            Animator.StringToHash("encumbered")
        };

        private Animator _animator;
        private Character _character;
        private PlayableGraph _graph;
        /// <summary>
        /// The single playing flag; StopNow and Update check it before touching the graph.
        /// </summary>
        private bool _hasGraph;
        private AnimatorControllerPlayable _base;
        private AnimationLayerMixerPlayable _mixer;
        private AnimationClipPlayable _clip;
        private AnimatorControllerParameter[] _parameters;
        /// <summary>
        /// Culling mode and speed are saved in Play and restored in StopNow.
        /// </summary>
        private AnimatorCullingMode _originalCulling;
        private float _originalSpeed = 1f;
        private float _speed = 1f;
        private float _length;
        private float _fadeIn;
        private float _fadeOut;
        private float _elapsed;
        /// <summary>
        /// -1 means no cancel; otherwise the clip time at which a cancelling action was seen.
        /// </summary>
        private float _cancelAt = -1f;
        private bool _cancelOnAction;
        /// <summary>
        /// True when an attack, block, dodge or stagger was already under way at start; that action
        /// does not cancel the clip.
        /// </summary>
        private bool _actingAtStart;

        internal bool IsPlaying { get { return _hasGraph; } }

        internal bool Play(Animator animator, Character character, AnimationClip clip,
                           AvatarMask mask, float speed, float fadeIn, float fadeOut,
                           bool cancelOnAction)
        {
            // Stopping first restores the previous play's animator settings, so the values saved
            // below are not the 1f speed and AlwaysAnimate that play forced.
            StopNow();
            if (animator == null || clip == null || animator.runtimeAnimatorController == null)
                return false;

            try
            {
                _animator = animator;
                _character = character;
                _parameters = animator.parameters;
                _originalCulling = animator.cullingMode;
                _originalSpeed = animator.speed;
                // Example: speed 10 becomes 4, speed 0 becomes 0.1.
                _speed = Mathf.Clamp(speed, 0.1f, 4f);
                _length = Mathf.Max(0.1f, clip.length);
                // Example: a 0.2 s clip caps fade-in at 0.08 s and fade-out at 0.1 s; with a 1 s
                // clip the defaults 0.15 and 0.25 pass unchanged.
                _fadeIn = Mathf.Clamp(fadeIn, 0.01f, _length * 0.4f);
                _fadeOut = Mathf.Clamp(fadeOut, 0.01f, _length * 0.5f);
                _elapsed = 0f;
                _cancelAt = -1f;
                _cancelOnAction = cancelOnAction;
                _actingAtStart = cancelOnAction && WantsCancel();

                // Remember the state each controller layer is in right now and its
                // normalizedTime.
                int layerCount = animator.layerCount;
                // Read from the host animator before the graph exists, so the controller playable
                // can resume from the same states.
                var layerState = new AnimatorStateInfo[Mathf.Max(0, layerCount)];
                for (int i = 0; i < layerState.Length; i++)
                {
                    try { layerState[i] = animator.GetCurrentAnimatorStateInfo(i); } catch { }
                }

                // The clip's own speed is set on its playable and _elapsed already scales by
                // _speed; AlwaysAnimate keeps the animator evaluating while off-screen.
                animator.speed = 1f;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // The instance ID keeps graph names distinct between runners.
                _graph = PlayableGraph.Create("LNE_OneShot_" + clip.name + "_" + GetInstanceID());
                // GameTime advances the graph with scaled game time, the same clock as
                // Time.deltaTime in Update.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                _base = AnimatorControllerPlayable.Create(_graph, animator.runtimeAnimatorController);
                _clip = AnimationClipPlayable.Create(_graph, clip);
                _clip.SetApplyFootIK(false);
                _clip.SetTime(0d);
                _clip.SetSpeed(_speed);

                // Input 0 carries the controller at full weight; input 1 starts at 0 and Update
                // raises it.
                _mixer = AnimationLayerMixerPlayable.Create(_graph, 2);
                _graph.Connect(_base, 0, _mixer, 0);
                _graph.Connect(_clip, 0, _mixer, 1);
                _mixer.SetInputWeight(0, 1f);
                _mixer.SetInputWeight(1, 0f);
                _mixer.SetLayerAdditive(1u, false);          // override, like a controller layer
                // The mask applies only to the clip layer; the controller layer stays unmasked.
                if (mask != null) _mixer.SetLayerMaskFromAvatarMask(1u, mask);

                var output = AnimationPlayableOutput.Create(_graph, "LNE_OneShotOutput", animator);
                output.SetSourcePlayable(_mixer);
                _graph.Play();
                _hasGraph = true;

                // After graph.Play(): move each controller layer to the host
                // animator's current state and time.
                int controllerLayers = 0;
                try { controllerLayers = _base.GetLayerCount(); } catch { }
                int copyLayers = Mathf.Min(layerState.Length, controllerLayers);
                for (int i = 0; i < copyLayers; i++)
                {
                    // A default entry, left when reading that layer threw, has hash 0 and is
                    // skipped.
                    if (layerState[i].fullPathHash == 0) continue;
                    float normalized = layerState[i].normalizedTime;
                    // Keeps only the phase of looping states: 2.3 becomes 0.3, while values up to
                    // 1 pass unchanged.
                    if (normalized > 1f) normalized -= Mathf.Floor(normalized);
                    try { _base.Play(layerState[i].fullPathHash, i, normalized); } catch { }
                }

                // Copied right away so the first evaluated frame already sees the host's
                // locomotion values.
                SyncLocomotion();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[LNE Animaciones] No se pudo reproducir '{clip.name}': {e.Message}");
                StopNow();
                return false;
            }
        }

        internal void StopNow()
        {
            // Returns early when nothing is playing, so repeated calls are harmless.
            if (!_hasGraph) return;
            _hasGraph = false;
            try { if (_graph.IsValid()) _graph.Destroy(); } catch { }
            try
            {
                if (_animator != null)
                {
                    _animator.cullingMode = _originalCulling;
                    _animator.speed = _originalSpeed;
                }
            }
            catch { }
        }

        private void Update()
        {
            if (!_hasGraph) return;
            // Ends the one-shot when the animator is gone, the graph is no longer valid, or the
            // character has died.
            if (_animator == null || !_graph.IsValid() || (_character != null && _character.IsDead()))
            {
                StopNow();
                return;
            }

            // Counts clip time, not real time: at speed 2 a 1 s clip ends after 0.5 s of game
            // time.
            _elapsed += Time.deltaTime * _speed;

            float alpha;
            // Cancellation is checked only until a cancel time has been recorded.
            if (_cancelOnAction && _cancelAt < 0f)
            {
                bool action = WantsCancel();
                // While the starting action lasts, the flag just follows it; once that action
                // ends, any new action after 0.05 s of clip time cancels.
                if (_actingAtStart) _actingAtStart = action;        // gate ended
                else if (action && _elapsed > 0.05f) _cancelAt = _elapsed;
            }
            if (_cancelAt >= 0f)
            {
                // Example: fade-out 0.25 gives a 0.125 s retire, so weight drops from 1 to 0 over
                // 0.125 s of clip time after the cancel.
                float retire = Mathf.Max(0.05f, _fadeOut * 0.5f);
                alpha = 1f - Mathf.Clamp01((_elapsed - _cancelAt) / retire);
                if (alpha <= 0f)
                {
                    StopNow();
                    return;
                }
            }
            else
            {
                if (_elapsed >= _length)
                {
                    StopNow();
                    return;
                }
                // Example: length 1, fade-in 0.15, fade-out 0.25: elapsed 0.075 gives 0.5, 0.5
                // gives 1, 0.9 gives 0.4.
                alpha = Mathf.Min(Mathf.Clamp01(_elapsed / _fadeIn),
                                  Mathf.Clamp01((_length - _elapsed) / _fadeOut));
            }

            // Only the clip layer's weight changes; the controller input stays at 1 beneath the
            // override layer.
            try { _mixer.SetInputWeight(1, alpha); } catch { }
            SyncLocomotion();
        }

        // An attack, a block, a dodge or a stagger cancels the clip.
        private bool WantsCancel()
        {
            try
            {
                // Without a character nothing cancels; exceptions from the checks also count as no
                // cancel.
                if (_character == null) return false;
                return _character.InAttack()
                    || _character.IsBlocking()
                    || _character.InDodge()
                    || _character.IsStaggering();
            }
            catch { return false; }
        }

        private void SyncLocomotion()
        {
            if (_animator == null || _parameters == null || !_base.IsValid()) return;
            foreach (var p in _parameters)
            {
                // Only the listed locomotion parameters are copied; other controller parameters
                // keep the playable's own values.
                if (p == null || !LocomotionHashes.Contains(p.nameHash)) continue;
                try
                {
                    // Trigger parameters have no case here and are never copied.
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            _base.SetFloat(p.nameHash, _animator.GetFloat(p.nameHash));
                            break;
                        case AnimatorControllerParameterType.Bool:
                            _base.SetBool(p.nameHash, _animator.GetBool(p.nameHash));
                            break;
                        case AnimatorControllerParameterType.Int:
                            _base.SetInteger(p.nameHash, _animator.GetInteger(p.nameHash));
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Disabling or destroying the runner tears down the graph and restores the animator
        /// settings.
        /// </summary>
        private void OnDisable() { StopNow(); }

        private void OnDestroy() { StopNow(); }
    }
}
