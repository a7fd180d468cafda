/*
 * Makes a target Animator follow a source Animator. Each LateUpdate it copies the source's float,
 * int and bool parameters and its speed to the target. Per layer, it forces the target into the
 * source's state whenever that state changes or a loop wraps. Initialize must run first to set
 * both animators. The parameter list is cached from the source controller and rebuilt when either
 * animator's controller reference changes. Between forced state changes, the target advances on
 * its own using the copied parameters. While SuspendMirroring is set, nothing is written and the
 * target keeps running from what it last received.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    // Some race bodies expose an Animator but no usable upper-body AnimState. Deterministically
    // mirror the host Animator so overlapping avatars move together without changing attacks.
    internal sealed class LNE_PlayerAnimatorMirror : MonoBehaviour
    {
        /// <summary>
        /// When true, LateUpdate returns before any check, including the controller-swap check, so
        /// the target is left alone until this is cleared.
        /// </summary>
        internal bool SuspendMirroring { get; set; }
        private Animator _source;
        private Animator _target;
        /// <summary>
        /// Starts empty so the parameter loop in LateUpdate does nothing before Initialize, or when
        /// the source has no controller.
        /// </summary>
        private MirroredParameter[] _mirroredParameters = new MirroredParameter[0];
        /// <summary>
        /// The controllers seen at the last cache, compared by reference in LateUpdate to detect a
        /// controller swap on either side.
        /// </summary>
        private RuntimeAnimatorController _cachedSourceController;
        private RuntimeAnimatorController _cachedTargetController;
        /// <summary>
        /// Keyed by layer index, these hold the state hash and normalized time sampled last frame;
        /// an absent layer counts as a changed state.
        /// </summary>
        private readonly Dictionary<int, int> _lastStateHashByLayer = new Dictionary<int, int>();
        private readonly Dictionary<int, float> _lastNormalizedTimeByLayer = new Dictionary<int, float>();

        private struct MirroredParameter
        {
            internal int Hash;
            internal AnimatorControllerParameterType Type;
        }

        /// <summary>
        /// Clearing the per-layer history makes the first LateUpdate after this treat every shared
        /// layer as changed and play the source state on the target.
        /// </summary>
        internal void Initialize(Animator source, Animator target)
        {
            _source = source;
            _target = target;
            _lastStateHashByLayer.Clear();
            _lastNormalizedTimeByLayer.Clear();
            CacheMirroredParameters();
        }

        private void CacheMirroredParameters()
        {
            _cachedSourceController = _source != null ? _source.runtimeAnimatorController : null;
            _cachedTargetController = _target != null ? _target.runtimeAnimatorController : null;
            if (_source == null || _cachedSourceController == null)
            {
                _mirroredParameters = new MirroredParameter[0];
                return;
            }
            // Triggers are left out; only float, int and bool parameters are listed.
            AnimatorControllerParameter[] sourceParameters = _source.parameters;
            List<MirroredParameter> mirrored = new List<MirroredParameter>(sourceParameters.Length);
            for (int i = 0; i < sourceParameters.Length; i++)
            {
                AnimatorControllerParameter parameter = sourceParameters[i];
                if (parameter.type != AnimatorControllerParameterType.Float &&
                    parameter.type != AnimatorControllerParameterType.Int &&
                    parameter.type != AnimatorControllerParameterType.Bool) continue;
                // The hash is applied to the target unchanged, so only target parameters with the
                // same names as source ones are affected.
                mirrored.Add(new MirroredParameter { Hash = parameter.nameHash, Type = parameter.type });
            }
            _mirroredParameters = mirrored.ToArray();
        }

        private void LateUpdate()
        {
            // Armor-only visual avatars briefly lose their Animator and RuntimeAnimatorController
            // during equipment refreshes. During that handoff, keep the previous safe pose instead
            // of destroying the accessory visual or reading from an invalid Animator every frame.
            if (SuspendMirroring) return;
            if (_source == null || _target == null || _source.runtimeAnimatorController == null || _target.runtimeAnimatorController == null) return;
            // A controller swap rebuilds the list and drops the layer history, so the next loop
            // replays every shared layer onto the target.
            if (!ReferenceEquals(_source.runtimeAnimatorController, _cachedSourceController) ||
                !ReferenceEquals(_target.runtimeAnimatorController, _cachedTargetController))
            {
                CacheMirroredParameters();
                _lastStateHashByLayer.Clear();
                _lastNormalizedTimeByLayer.Clear();
            }
            for (int i = 0; i < _mirroredParameters.Length; i++)
            {
                MirroredParameter parameter = _mirroredParameters[i];
                switch (parameter.Type)
                {
                    case AnimatorControllerParameterType.Float:
                        _target.SetFloat(parameter.Hash, _source.GetFloat(parameter.Hash));
                        break;
                    case AnimatorControllerParameterType.Int:
                        _target.SetInteger(parameter.Hash, _source.GetInteger(parameter.Hash));
                        break;
                    case AnimatorControllerParameterType.Bool:
                        _target.SetBool(parameter.Hash, _source.GetBool(parameter.Hash));
                        break;
                }
            }
            _target.speed = _source.speed;

            // Only layers present on both sides are synced; for example, a source with 3 layers
            // and a target with 2 syncs layers 0 and 1.
            int layerCount = Mathf.Min(_source.layerCount, _target.layerCount);
            for (int layer = 0; layer < layerCount; layer++)
            {
                bool source_in_transition = _source.IsInTransition(layer);
                // During a transition the destination state is used, so the target heads straight
                // for where the source is going.
                AnimatorStateInfo state = source_in_transition ? _source.GetNextAnimatorStateInfo(layer) : _source.GetCurrentAnimatorStateInfo(layer);
                int full_hash = state.fullPathHash;
                float normalized_time = state.normalizedTime;

                bool state_changed = !_lastStateHashByLayer.TryGetValue(layer, out int last_hash) || last_hash != full_hash;
                // Repeatable armor actions, e.g. consecutive death loops, keep the same
                // path hash. Detect a loop wrap and rebind the host phase too.
                bool loop_restarted = !state_changed && _lastNormalizedTimeByLayer.TryGetValue(layer, out float last_normalized_time) && last_normalized_time > 0.7f && normalized_time < 0.2f;
                if (state_changed || loop_restarted)
                {
                    // CrossFade takes a duration relative to the state length, so 0.05 blends over
                    // 5% of the clip; outside a transition the state is jumped to directly at the
                    // source's phase.
                    if (source_in_transition) _target.CrossFade(full_hash, 0.05f, layer, normalized_time);
                    else _target.Play(full_hash, layer, normalized_time);
                }
                // History is updated every frame, whether or not the target was forced, so the
                // next frame compares against this sample.
                _lastStateHashByLayer[layer] = full_hash;
                _lastNormalizedTimeByLayer[layer] = normalized_time;
            }
        }
    }
}
