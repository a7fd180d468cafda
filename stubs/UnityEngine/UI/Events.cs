// Stands in for the engine's UnityEngine.Events (UnityAction, UnityEvent): a plain stand-in, not the real thing.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        // Calls the listeners in the order they were added.
        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call?.Invoke();
            }
        }
    }
}
