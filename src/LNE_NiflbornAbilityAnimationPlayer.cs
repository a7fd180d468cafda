/*
 * Plays one AnimationClip on an Animator through its own PlayableGraph while temporarily
 * overriding the animator's settings and suspending any LNE_PlayerAnimatorMirror found on a
 * parent. Play saves the animator's culling mode, speed, root-motion and enabled flags and the
 * mirror's suspension flag before changing them. Update then either freezes the clip at a
 * requested clip time or stops once the speed-scaled clip length has passed. Stop is the one
 * teardown path: it destroys the graph, writes the saved values back and clears all playback
 * state, and is reached from Play, StopPlayback, OnDisable and OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using ObleTo.Systems;

namespace ObleTo
{
    internal sealed class LNE_NiflbornAbilityAnimationPlayer : MonoBehaviour
    {
        private PlayableGraph _graph;
        private AnimationClipPlayable _playable;
        private Animator _animator;
        private LNE_PlayerAnimatorMirror _animatorMirror;
        private AnimatorCullingMode _originalCulling;
        private float _originalSpeed;
        private bool _originalApplyRootMotion;
        private bool _originalAnimatorEnabled;
        private bool _originalMirrorSuspended;
        private float _endAt;
        private float _holdAt;
        private float _holdClipTime;
        private bool _holdFinalPose;
        private bool _poseHeld;
        private bool _playing;

        internal void Play(Animator animator, AnimationClip clip, float speed, float holdAtClipTime = -1f)
        {
            if (animator == null || clip == null) return;
            // Tearing down any earlier playback first matters, because otherwise the values
            // captured below would be read from an animator this component had already overridden.
            Stop();

            try
            {
                _animator = animator;
                _animatorMirror = animator.GetComponentInParent<LNE_PlayerAnimatorMirror>();
                _originalCulling = animator.cullingMode;
                _originalSpeed = animator.speed;
                _originalApplyRootMotion = animator.applyRootMotion;
                _originalAnimatorEnabled = animator.enabled;
                // Keeping the mirror's prior flag lets Stop put it back as it was instead of
                // always unsuspending; it is false when no mirror is found.
                _originalMirrorSuspended = _animatorMirror != null && _animatorMirror.SuspendMirroring;
                if (_animatorMirror != null) _animatorMirror.SuspendMirroring = true;

                animator.enabled = true;
                animator.applyRootMotion = false;
                animator.speed = 1f;
                // AlwaysAnimate keeps the graph evaluating even when the renderer is off-screen.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                _graph = PlayableGraph.Create("LNE_NiflbornAbility_" + GetInstanceID());
                _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                _playable = AnimationClipPlayable.Create(_graph, clip);
                _playable.SetApplyFootIK(false);
                _playable.SetTime(0d);
                // Speeds below 0.1, including zero and negatives, are raised to 0.1 so the clip
                // always advances.
                _playable.SetSpeed(Mathf.Max(0.1f, speed));

                AnimationPlayableOutput output = AnimationPlayableOutput.Create(_graph, "LNE_NiflbornAbilityOutput", animator);
                output.SetSourcePlayable(_playable);
                _graph.Play();

                float speedScale = Mathf.Max(0.1f, speed);
                // Real-time length is the clip length divided by speed: a 2 s clip at speed 4 ends
                // 0.5 s after Play, and never sooner than 0.1 s.
                _endAt = Time.time + Mathf.Max(0.1f, clip.length / speedScale);
                _holdFinalPose = holdAtClipTime >= 0f;
                // A negative hold time, the default, disables holding. Otherwise the time is
                // clamped to just before the clip end, so asking for 5 s on a 2 s clip holds at
                // 1.999 s.
                _holdClipTime = Mathf.Clamp(holdAtClipTime, 0f, Mathf.Max(0f, clip.length - 0.001f));
                // The hold time is scaled to real time the same way: holding at 1 s with speed 2
                // triggers 0.5 s after Play.
                _holdAt = _holdFinalPose ? Time.time + (_holdClipTime / speedScale) : 0f;
                _poseHeld = false;
                _playing = true;
            }
            catch (Exception ex)
            {
                // A failure partway through setup falls through to Stop, which destroys any graph
                // already built and writes back the captured animator and mirror values.
                LNE_Logger.Debug("[LNE Niflborn] No se pudo reproducir la animación: " + ex.Message);
                Stop();
            }
        }

        private void Update()
        {
            if (!_playing) return;
            // The freeze happens once: the clip is seeked to the hold time and set to speed 0, and
            // the graph keeps running so the pose stays applied. If the graph is invalid,
            // _poseHeld stays false and the freeze is retried next frame.
            if (_holdFinalPose && !_poseHeld && Time.time >= _holdAt)
            {
                if (_graph.IsValid() && _playable.IsValid())
                {
                    _playable.SetTime(_holdClipTime);
                    _playable.SetSpeed(0d);
                    _poseHeld = true;
                }
                return;
            }

            // With a hold requested, _endAt is never used, so playback ends only through
            // StopPlayback, OnDisable or OnDestroy.
            if (!_holdFinalPose && Time.time >= _endAt)
            {
                Stop();
            }
        }

        internal void StopPlayback()
        {
            Stop();
        }

        private void OnDisable()
        {
            Stop();
        }

        private void OnDestroy()
        {
            Stop();
        }

        /// <summary>
        /// Each step checks validity or null first, so Stop can run repeatedly or before any Play.
        /// </summary>
        private void Stop()
        {
            if (_graph.IsValid()) _graph.Destroy();
            if (_animatorMirror != null) _animatorMirror.SuspendMirroring = _originalMirrorSuspended;
            if (_animator != null)
            {
                try
                {
                    _animator.cullingMode = _originalCulling;
                    _animator.speed = _originalSpeed;
                    _animator.applyRootMotion = _originalApplyRootMotion;
                    _animator.enabled = _originalAnimatorEnabled;
                }
                catch { }
            }
            _animator = null;
            _animatorMirror = null;
            // Resetting to default makes later IsValid checks on the playable fail.
            _playable = default(AnimationClipPlayable);
            _playing = false;
            _endAt = 0f;
            _holdAt = 0f;
            _holdClipTime = 0f;
            _holdFinalPose = false;
            _poseHeld = false;
        }
    }
}
