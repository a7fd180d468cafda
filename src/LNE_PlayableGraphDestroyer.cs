/*
 * Tears down a PlayableGraph on a timer. Init stores the graph and a deadline, Update destroys the
 * graph and this GameObject once the deadline passes, and OnDestroy releases the graph if the
 * object is removed earlier.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ObleTo
{
    internal sealed class LNE_PlayableGraphDestroyer : MonoBehaviour
    {
        private PlayableGraph _graph;
        private float _destroyTime;

        public void Init(PlayableGraph graph, float duration)
        {
            _graph = graph;
            // Durations below 0.1, including zero or negative values, become 0.1 seconds.
            _destroyTime = Time.time + Mathf.Max(0.1f, duration);
        }

        private void Update()
        {
            if (Time.time < _destroyTime) return;
            if (_graph.IsValid()) _graph.Destroy();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }
    }
}
