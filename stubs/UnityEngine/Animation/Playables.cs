// Stand-in for UnityEngine.Playables, PlayableGraph and the playable plumbing (plain stand-in, not the real engine): graphs keep their nodes, connections, weights, times and speeds; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        GameTime = 1,
        Manual = 3
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct PlayableHandle
    {
        internal PlayableNode m_node;

        internal PlayableHandle(PlayableNode node)
        {
            m_node = node;
        }
    }

    internal sealed class PlayableGraphData
    {
        public string name;
        public bool valid = true;
        public bool playing;
        public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        public readonly List<object> outputs = new List<object>();
    }

    // One playable of a graph: its inputs with their weights, and its local time and speed. With
    // the GameTime mode a playing graph runs its playables on game time, added when they are next
    // looked at.
    internal class PlayableNode
    {
        public PlayableGraphData graph;
        public PlayableNode[] inputs;
        public float[] weights;
        private double m_time;
        private double m_speed = 1.0;
        private float m_stamp = float.NaN;

        public PlayableNode(PlayableGraphData graph, int inputCount)
        {
            this.graph = graph;
            inputs = new PlayableNode[inputCount];
            weights = new float[inputCount];
            graph.nodes.Add(this);
        }

        public bool valid
        {
            get { return graph != null && graph.valid; }
        }

        public double time
        {
            get { Sync(); return m_time; }
            set { Sync(); m_time = value; }
        }

        public double speed
        {
            get { return m_speed; }
            set { Sync(); m_speed = value; }
        }

        public void Sync()
        {
            float now = Time.time;
            if (!float.IsNaN(m_stamp) && now > m_stamp && graph.valid && graph.playing && graph.mode == DirectorUpdateMode.GameTime)
            {
                m_time += (now - m_stamp) * m_speed;
            }
            m_stamp = now;
        }
    }

    public struct PlayableGraph
    {
        private PlayableGraphData m_data;

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { m_data = new PlayableGraphData { name = name } };
        }

        internal PlayableGraphData data
        {
            get { return m_data; }
        }

        public bool IsValid()
        {
            return m_data != null && m_data.valid;
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
            if (!IsValid()) return;
            foreach (PlayableNode node in m_data.nodes) node.Sync();
            m_data.mode = value;
        }

        public void Play()
        {
            if (!IsValid()) return;
            foreach (PlayableNode node in m_data.nodes) node.Sync();
            m_data.playing = true;
        }

        // Destroying the graph invalidates it and every playable and output made in it.
        public void Destroy()
        {
            if (!IsValid()) return;
            foreach (PlayableNode node in m_data.nodes) node.Sync();
            m_data.playing = false;
            m_data.valid = false;
        }

        // Connects an output of source to an input of destination; false when either is not
        // valid, they are in other graphs, or the input does not exist or is already taken.
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode from = source.GetHandle().m_node;
            PlayableNode to = destination.GetHandle().m_node;
            if (!IsValid() || from == null || to == null || from.graph != m_data || to.graph != m_data || sourceOutputPort != 0) return false;
            if (destinationInputPort < 0 || destinationInputPort >= to.inputs.Length || to.inputs[destinationInputPort] != null) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }
    }

    // What every playable does with its node (time, speed, input weights); acting on an invalid
    // playable is an error, as in the engine.
    internal static class PlayableOps
    {
        public static bool IsValid(PlayableNode node)
        {
            return node != null && node.valid;
        }

        public static PlayableNode Valid(PlayableNode node)
        {
            if (node == null || !node.valid) throw new System.InvalidOperationException("This playable is not valid: it was never created, or its graph was destroyed.");
            return node;
        }

        public static void SetInputWeight(PlayableNode node, int inputIndex, float weight)
        {
            Valid(node);
            if (inputIndex < 0 || inputIndex >= node.weights.Length) throw new System.ArgumentOutOfRangeException(nameof(inputIndex));
            node.weights[inputIndex] = weight;
        }
    }
}
