// Stand-in for UnityEngine.Animator and its controller types (plain stand-in, not the real engine): it keeps parameters, speed and layer states; nothing is animated.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    /// <summary>
    /// Holds only a name and a type. Unity's parameter also has defaultFloat, defaultInt and
    /// defaultBool, so here every parameter starts at 0 or false.
    /// </summary>
    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;

        public int nameHash
        {
            get { return Animator.StringToHash(name); }
        }
    }

    public struct AnimatorStateInfo
    {
        private readonly int m_fullPathHash;
        private readonly float m_normalizedTime;

        public AnimatorStateInfo(int fullPathHash, float normalizedTime)
        {
            m_fullPathHash = fullPathHash;
            m_normalizedTime = normalizedTime;
        }

        public int fullPathHash
        {
            get { return m_fullPathHash; }
        }

        public float normalizedTime
        {
            get { return m_normalizedTime; }
        }
    }

    // The controller is a plain description: its clips, its parameters, its layer names and its
    // states written as "Layer.State" full paths (the first state of a layer is its default one).
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public string[] layers { get; set; } = { "Base Layer" };
        public string[] states { get; set; } = new string[0];

        // Full path hash of the state of this layer that matches stateHash (by full path or by
        // short name), or 0 when the layer has no such state.
        internal int FindState(int layer, int stateHash)
        {
            if (layers == null || layer < 0 || layer >= layers.Length || states == null) return 0;
            string prefix = layers[layer] + ".";
            foreach (string state in states)
            {
                if (state == null || !state.StartsWith(prefix, StringComparison.Ordinal)) continue;
                int full = Animator.StringToHash(state);
                if (full == stateHash || Animator.StringToHash(state.Substring(prefix.Length)) == stateHash) return full;
            }
            return 0;
        }

        internal int DefaultState(int layer)
        {
            if (layers == null || layer < 0 || layer >= layers.Length || states == null) return 0;
            string prefix = layers[layer] + ".";
            foreach (string state in states)
            {
                if (state != null && state.StartsWith(prefix, StringComparison.Ordinal)) return Animator.StringToHash(state);
            }
            return 0;
        }

        // A state lasts as long as the clip named like it; a state without a clip lasts 1 s.
        internal float StateLength(int stateHash)
        {
            if (animationClips != null)
            {
                foreach (AnimationClip clip in animationClips)
                {
                    if (clip == null) continue;
                    if (Animator.StringToHash(clip.name) == stateHash || HasFullPath(clip.name, stateHash)) return Math.Max(clip.length, 0.0001f);
                }
            }
            return 1f;
        }

        private bool HasFullPath(string shortName, int stateHash)
        {
            if (layers == null) return false;
            foreach (string layer in layers)
            {
                if (Animator.StringToHash(layer + "." + shortName) == stateHash) return true;
            }
            return false;
        }
    }

    // The state one layer of a controller is in: the current state and, during a cross-fade, the
    // next one. Times are in seconds spent in the state.
    internal sealed class AnimatorLayerState
    {
        public int current;
        public float currentTime;
        public int next;
        public float nextTime;
        public float fadeLeft;

        public void Play(int state, float time)
        {
            current = state;
            currentTime = time;
            next = 0;
            nextTime = 0f;
            fadeLeft = 0f;
        }

        public void CrossFade(int state, float time, float duration)
        {
            if (duration <= 0f)
            {
                Play(state, time);
                return;
            }
            next = state;
            nextTime = time;
            fadeLeft = duration;
        }

        public void Advance(float dt)
        {
            currentTime += dt;
            if (next == 0) return;
            nextTime += dt;
            fadeLeft -= dt;
            if (fadeLeft <= 0f) Play(next, nextTime);
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly List<AnimatorLayerState> m_layers = new List<AnimatorLayerState>();
        private RuntimeAnimatorController m_controller;
        private float m_stamp = float.NaN;
        private float m_speed = 1f;

        public float speed
        {
            get { return m_speed; }
            set
            {
                Sync();
                m_speed = value;
            }
        }

        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_controller; }
            set
            {
                if (ReferenceEquals(m_controller, value)) return;
                // A new controller starts over: its parameters at their defaults, its layers in
                // their default states.
                m_controller = value;
                m_floats.Clear();
                m_ints.Clear();
                m_bools.Clear();
                m_layers.Clear();
                m_stamp = float.NaN;
            }
        }

        public bool isInitialized
        {
            get { return m_controller != null && isActiveAndEnabled; }
        }

        // Humanoid when the hierarchy holds a "Hips" bone (see GetBoneTransform).
        public bool isHuman
        {
            get { return GetBoneTransform(HumanBodyBones.Hips) != null; }
        }

        public int layerCount
        {
            get { return m_controller != null && m_controller.layers != null ? m_controller.layers.Length : 0; }
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                if (m_controller == null || m_controller.parameters == null) return new AnimatorControllerParameter[0];
                var list = new List<AnimatorControllerParameter>();
                foreach (AnimatorControllerParameter p in m_controller.parameters)
                {
                    if (p != null) list.Add(new AnimatorControllerParameter { name = p.name, type = p.type });
                }
                return list.ToArray();
            }
        }

        // Animator.StringToHash is the CRC-32 of the UTF-8 name, so a name always gives the same id.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        /// <summary>
        /// Any id is read and stored, whether or not the controller declares it, and an id never
        /// set reads as 0 or false. Unity instead warns that the parameter does not exist.
        /// </summary>
        public float GetFloat(int id) { return m_floats.TryGetValue(id, out float v) ? v : 0f; }
        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { m_floats[id] = value; }

        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id) { return m_ints.TryGetValue(id, out int v) ? v : 0; }
        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { m_ints[id] = value; }

        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id) { return m_bools.TryGetValue(id, out bool v) && v; }
        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { m_bools[id] = value; }

        // A trigger stays set until it is reset: no transition here consumes it.
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { m_bools[id] = true; }
        public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
        public void ResetTrigger(int id) { m_bools[id] = false; }

        // No clip curves drive parameters in this stand-in.
        public bool IsParameterControlledByCurve(int id)
        {
            return false;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            return m_controller != null && m_controller.FindState(layerIndex, stateID) != 0;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimatorLayerState state = Layer(ResolveLayer(stateNameHash, layer));
            if (state == null) return;
            // A hash that matches no state is still played: on layer 0 when no layer is given, and
            // kept as the raw hash. Unity's Play warns that the state could not be found and
            // leaves the layer as it was.
            int full = FullPath(stateNameHash, layer);
            float normalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            state.Play(full, normalized * Length(full));
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            AnimatorLayerState state = Layer(ResolveLayer(stateHashName, layer));
            if (state == null) return;
            int full = FullPath(stateHashName, layer);
            float offset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset;
            state.CrossFade(full, offset * Length(full), normalizedTransitionDuration * Length(state.current));
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            AnimatorLayerState state = Layer(ResolveLayer(stateHashName, layer));
            if (state == null) return;
            state.CrossFade(FullPath(stateHashName, layer), fixedTimeOffset, fixedTransitionDuration);
        }

        public bool IsInTransition(int layerIndex)
        {
            AnimatorLayerState state = Layer(layerIndex);
            return state != null && state.next != 0;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimatorLayerState state = Layer(layerIndex);
            if (state == null) return default(AnimatorStateInfo);
            return new AnimatorStateInfo(state.current, state.currentTime / Length(state.current));
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            AnimatorLayerState state = Layer(layerIndex);
            if (state == null || state.next == 0) return default(AnimatorStateInfo);
            return new AnimatorStateInfo(state.next, state.nextTime / Length(state.next));
        }

        // Advances every layer by deltaTime scaled by speed, on top of the game time already run.
        public void Update(float deltaTime)
        {
            Sync();
            foreach (AnimatorLayerState state in m_layers) state.Advance(deltaTime * speed);
        }

        // The avatar as a name map: the game's skeleton names for the humanoid bones whose names differ
        // (e.g. "LeftUpLeg" for LeftUpperLeg); the others keep their enum name.
        private static readonly Dictionary<HumanBodyBones, string> SkeletonNames = new Dictionary<HumanBodyBones, string>
        {
            { HumanBodyBones.Chest, "Spine1" }, { HumanBodyBones.UpperChest, "Spine2" },
            { HumanBodyBones.LeftUpperArm, "LeftArm" }, { HumanBodyBones.RightUpperArm, "RightArm" },
            { HumanBodyBones.LeftLowerArm, "LeftForeArm" }, { HumanBodyBones.RightLowerArm, "RightForeArm" },
            { HumanBodyBones.LeftUpperLeg, "LeftUpLeg" }, { HumanBodyBones.RightUpperLeg, "RightUpLeg" },
            { HumanBodyBones.LeftLowerLeg, "LeftLeg" }, { HumanBodyBones.RightLowerLeg, "RightLeg" },
            { HumanBodyBones.LeftToes, "LeftToeBase" }, { HumanBodyBones.RightToes, "RightToeBase" },
            { HumanBodyBones.LeftIndexProximal, "LeftHandIndex1" }, { HumanBodyBones.RightIndexProximal, "RightHandIndex1" },
            { HumanBodyBones.LeftMiddleProximal, "LeftHandMiddle1" }, { HumanBodyBones.RightMiddleProximal, "RightHandMiddle1" }
        };

        // Bones are found by name: the first transform under this animator (itself included, depth
        // first) with the bone's skeleton name; null if there is none.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Transform root = transform;
            return root != null ? FindByName(root, SkeletonNames.TryGetValue(humanBoneId, out string name) ? name : humanBoneId.ToString()) : null;
        }

        private static Transform FindByName(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindByName(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // Layers run with game time while the animator is active and enabled and has a
        // controller; the time they ran is added when they are next looked at.
        private void Sync()
        {
            float now = Time.time;
            if (!float.IsNaN(m_stamp) && now > m_stamp && isInitialized)
            {
                foreach (AnimatorLayerState state in m_layers) state.Advance((now - m_stamp) * speed);
            }
            m_stamp = now;
        }

        private AnimatorLayerState Layer(int index)
        {
            if (index < 0 || index >= layerCount) return null;
            Sync();
            while (m_layers.Count < layerCount)
            {
                var state = new AnimatorLayerState();
                state.Play(m_controller.DefaultState(m_layers.Count), 0f);
                m_layers.Add(state);
            }
            return m_layers[index];
        }

        private int ResolveLayer(int stateHash, int layer)
        {
            if (layer >= 0) return layer;
            for (int i = 0; i < layerCount; i++)
            {
                if (HasState(i, stateHash)) return i;
            }
            return 0;
        }

        private int FullPath(int stateHash, int layer)
        {
            int full = m_controller != null ? m_controller.FindState(ResolveLayer(stateHash, layer), stateHash) : 0;
            return full != 0 ? full : stateHash;
        }

        private float Length(int stateHash)
        {
            return m_controller != null ? m_controller.StateLength(stateHash) : 1f;
        }
    }
}
