// Stand-in for UnityEngine.MonoBehaviour and its coroutine types (plain stand-in, not the real engine); the messages are run by EngineLoop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_onEnableCalled;
        internal bool m_retired;
        internal long m_order;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineLoop.StartCoroutine(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal Coroutine m_waitFor;
        internal int m_lastStepFrame = -1;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        // Advances the routine up to its next wait; nested enumerators run in place, like the engine's.
        internal void Step()
        {
            m_lastStepFrame = Time.frameCount;
            m_waitFor = null;
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    m_done = true;
                    Debug.LogException(e, m_owner);
                    return;
                }
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) m_done = true;
                    continue;
                }
                object current = top.Current;
                if (current is WaitForSeconds wait)
                {
                    m_resumeAt = Time.time + wait.m_Seconds;
                    return;
                }
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other && !other.m_done)
                {
                    m_waitFor = other;
                    return;
                }
                // Any other yielded value, including null, resumes on a later frame here, whereas
                // Unity gives instructions such as WaitForEndOfFrame and WaitForFixedUpdate their
                // own timing.
                m_resumeAt = 0f;
                return;
            }
        }

        internal bool IsReady()
        {
            if (m_lastStepFrame == Time.frameCount) return false;
            if (m_waitFor != null && !m_waitFor.m_done) return false;
            return Time.time >= m_resumeAt;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
