// Stand-in for UnityEngine.Object (plain stand-in, not the real engine): ids, names, the destroyed-equals-null rule, Destroy and Instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private static readonly List<WeakReference<Object>> s_registry = new List<WeakReference<Object>>();
        private static int s_pruneAt = 1024;

        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyPending;

        public Object()
        {
            Register();
        }

        public string name
        {
            // A destroyed object still returns its stored name in this stub, whereas Unity throws
            // a MissingReferenceException for it.
            get { return GetNameCore(); }
            set { SetNameCore(value); }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        internal virtual string GetNameCore()
        {
            return m_name;
        }

        internal virtual void SetNameCore(string value)
        {
            m_name = value ?? "";
        }

        internal void Register()
        {
            m_instanceId = ++s_nextId;
            m_destroyed = false;
            m_destroyPending = false;
            lock (s_registry)
            {
                s_registry.Add(new WeakReference<Object>(this));
                if (s_registry.Count >= s_pruneAt)
                {
                    s_registry.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                    s_pruneAt = Math.Max(1024, s_registry.Count * 2);
                }
            }
        }

        // Every live object (not destroyed) of type T, oldest first.
        internal static List<T> LiveObjects<T>() where T : class
        {
            var result = new List<T>();
            lock (s_registry)
            {
                foreach (WeakReference<Object> w in s_registry)
                {
                    if (w.TryGetTarget(out Object o) && !o.m_destroyed && o is T t) result.Add(t);
                }
            }
            return result;
        }

        internal static bool IsAlive(Object o)
        {
            return (object)o != null && !o.m_destroyed;
        }

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y)
        {
            if ((object)y == null) return !IsAlive(x);
            if ((object)x == null) return !IsAlive(y);
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return IsAlive(exists);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            DestroyNow(obj);
        }

        // There is a single scene that is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + c.name);
                    return;
                }
                if (c.gameObject != null) c.gameObject.RemoveComponent(c);
                else c.m_destroyed = true;
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, true, position, rotation);
        }
    }
}
