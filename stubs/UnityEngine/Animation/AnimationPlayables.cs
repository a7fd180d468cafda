// Stand-in for the UnityEngine.Animations playables and output (plain stand-in, not the real engine): they keep their clip, layers, masks, parameters and target in their graph; nothing is animated.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    internal sealed class ClipNode : PlayableNode
    {
        public AnimationClip clip;
        public bool applyFootIK = true;
        public bool applyPlayableIK;

        public ClipNode(PlayableGraphData graph) : base(graph, 0)
        {
        }
    }

    internal sealed class LayerMixerNode : PlayableNode
    {
        public readonly bool[] additive;
        public readonly AvatarMask[] masks;

        public LayerMixerNode(PlayableGraphData graph, int inputCount) : base(graph, inputCount)
        {
            additive = new bool[inputCount];
            masks = new AvatarMask[inputCount];
        }
    }

    // Plays a controller of its own: its own parameter values and layer states, apart from the
    // Animator's.
    internal sealed class ControllerNode : PlayableNode
    {
        public RuntimeAnimatorController controller;
        public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        public readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        public readonly List<AnimatorLayerState> layers = new List<AnimatorLayerState>();

        public ControllerNode(PlayableGraphData graph, RuntimeAnimatorController controller) : base(graph, 0)
        {
            this.controller = controller;
            int count = controller != null && controller.layers != null ? controller.layers.Length : 0;
            for (int i = 0; i < count; i++)
            {
                var state = new AnimatorLayerState();
                state.Play(controller.DefaultState(i), 0f);
                layers.Add(state);
            }
        }
    }

    internal sealed class AnimationOutputData
    {
        public PlayableGraphData graph;
        public string name;
        public Animator target;
        public PlayableNode source;
    }

    public struct AnimationClipPlayable : IPlayable
    {
        private ClipNode m_node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid()) return default(AnimationClipPlayable);
            return new AnimationClipPlayable { m_node = new ClipNode(graph.data) { clip = clip } };
        }

        public PlayableHandle GetHandle()
        {
            return new PlayableHandle(m_node);
        }

        public bool IsValid()
        {
            return PlayableOps.IsValid(m_node);
        }

        public double GetTime()
        {
            return PlayableOps.Valid(m_node).time;
        }

        public void SetTime(double value)
        {
            PlayableOps.Valid(m_node).time = value;
        }

        public double GetSpeed()
        {
            return PlayableOps.Valid(m_node).speed;
        }

        public void SetSpeed(double value)
        {
            PlayableOps.Valid(m_node).speed = value;
        }

        public void SetApplyFootIK(bool value)
        {
            Node().applyFootIK = value;
        }

        public void SetApplyPlayableIK(bool value)
        {
            Node().applyPlayableIK = value;
        }

        private ClipNode Node()
        {
            return (ClipNode)PlayableOps.Valid(m_node);
        }
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        private LayerMixerNode m_node;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            if (!graph.IsValid()) return default(AnimationLayerMixerPlayable);
            return new AnimationLayerMixerPlayable { m_node = new LayerMixerNode(graph.data, System.Math.Max(0, inputCount)) };
        }

        public PlayableHandle GetHandle()
        {
            return new PlayableHandle(m_node);
        }

        public bool IsValid()
        {
            return PlayableOps.IsValid(m_node);
        }

        public void SetInputWeight(int inputIndex, float weight)
        {
            PlayableOps.SetInputWeight(m_node, inputIndex, weight);
        }

        public void SetLayerAdditive(uint layerIndex, bool value)
        {
            LayerMixerNode node = Node(layerIndex);
            node.additive[layerIndex] = value;
        }

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (mask == null) throw new System.ArgumentNullException(nameof(mask));
            LayerMixerNode node = Node(layerIndex);
            node.masks[layerIndex] = mask;
        }

        private LayerMixerNode Node(uint layerIndex)
        {
            PlayableOps.Valid(m_node);
            if (layerIndex >= m_node.inputs.Length) throw new System.ArgumentOutOfRangeException(nameof(layerIndex));
            return m_node;
        }
    }

    public struct AnimatorControllerPlayable : IPlayable
    {
        private ControllerNode m_node;

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
        {
            if (!graph.IsValid()) return default(AnimatorControllerPlayable);
            return new AnimatorControllerPlayable { m_node = new ControllerNode(graph.data, controller) };
        }

        public PlayableHandle GetHandle()
        {
            return new PlayableHandle(m_node);
        }

        public bool IsValid()
        {
            return PlayableOps.IsValid(m_node);
        }

        public int GetLayerCount()
        {
            return Node().layers.Count;
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            ControllerNode node = Node();
            if (layer < 0 || layer >= node.layers.Count) return;
            int full = node.controller.FindState(layer, stateNameHash);
            // A hash that matches no state of the layer is played as it is, so the layer holds a
            // state the controller lacks. Unity warns that the state could not be found and does
            // not switch states.
            if (full == 0) full = stateNameHash;
            float normalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            node.layers[layer].Play(full, normalized * node.controller.StateLength(full));
        }

        public void SetFloat(int id, float value)
        {
            Node().floats[id] = value;
        }

        public void SetBool(int id, bool value)
        {
            Node().bools[id] = value;
        }

        public void SetInteger(int id, int value)
        {
            Node().ints[id] = value;
        }

        private ControllerNode Node()
        {
            return (ControllerNode)PlayableOps.Valid(m_node);
        }
    }

    public struct AnimationPlayableOutput
    {
        private AnimationOutputData m_data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) return default(AnimationPlayableOutput);
            var data = new AnimationOutputData { graph = graph.data, name = name, target = target };
            graph.data.outputs.Add(data);
            return new AnimationPlayableOutput { m_data = data };
        }

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            if (m_data == null || !m_data.graph.valid) throw new System.InvalidOperationException("This output is not valid.");
            m_data.source = value.GetHandle().m_node;
        }
    }
}
