// Stand-in for UnityEngine.GameObject (plain stand-in, not the real engine): components, activation and a real hierarchy through Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AttachComponent(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        /// <summary>
        /// This stub stores any number; Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActivation(after);
        }

        // Runs Awake/OnEnable (or OnDisable) on every behaviour whose effective activity changed.
        internal void PropagateActivation(bool nowActive)
        {
            if (!m_activeSelf && nowActive) return;
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_destroyed && mb.gameObject == this)
                {
                    if (nowActive) EngineLoop.Activate(mb);
                    else EngineLoop.Deactivate(mb);
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                GameObject go = child.m_gameObject;
                if (go.m_activeSelf && !go.m_destroyed) go.PropagateActivation(nowActive);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // This stub gives the filter a new, empty Mesh named after the type and gives the
            // renderer no material, whereas Unity assigns its built-in sphere mesh with geometry
            // and a default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type that can be added.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                return ReplaceTransform(componentType);
            }
            if (NeedsRectTransform(componentType) && !(m_transform is RectTransform)) ReplaceTransform(typeof(RectTransform));
            Type companion = RequiredCompanion(componentType);
            if (companion != null && !HasComponent(companion)) AddComponent(companion);
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            if (component is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                if (activeInHierarchy) EngineLoop.Activate(mb);
            }
            return component;
        }

        private static bool NeedsRectTransform(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.Namespace == "UnityEngine.UI" || t == typeof(Canvas)) return true;
            }
            return false;
        }

        // Components the engine adds along with another one (its RequireComponent).
        private static Type RequiredCompanion(Type type)
        {
            // This stub adds a companion only for these two types, whereas Unity adds whatever a
            // [RequireComponent] attribute on any component type names, script classes included.
            if (typeof(ParticleSystem).IsAssignableFrom(type)) return typeof(ParticleSystemRenderer);
            if (typeof(TextMesh).IsAssignableFrom(type)) return typeof(MeshRenderer);
            return null;
        }

        private bool HasComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return true;
            }
            return false;
        }

        internal void AttachComponent(Component component)
        {
            component.m_gameObject = this;
            if (component is Transform t)
            {
                m_transform = t;
                m_components.Insert(0, t);
            }
            else
            {
                m_components.Add(component);
            }
        }

        // The engine swaps a plain Transform for a RectTransform in place: same parent, children, sibling slot and local values.
        internal Transform ReplaceTransform(Type transformType)
        {
            Transform old = m_transform;
            var fresh = (Transform)Activator.CreateInstance(transformType, true);
            fresh.m_gameObject = this;
            fresh.CopyLocalFrom(old);
            fresh.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                int index = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[index] = fresh;
            }
            foreach (Transform child in old.m_children)
            {
                child.m_parent = fresh;
                fresh.m_children.Add(child);
            }
            old.m_children.Clear();
            old.m_parent = null;
            m_components[m_components.IndexOf(old)] = fresh;
            m_transform = fresh;
            old.m_destroyed = true;
            return fresh;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour mb) EngineLoop.Retire(mb);
            m_components.Remove(component);
            component.m_destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            var all = new List<GameObject>();
            CollectHierarchy(all);
            bool active = activeInHierarchy;
            if (active)
            {
                foreach (GameObject go in all)
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (Component c in go.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb) EngineLoop.Deactivate(mb);
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb) EngineLoop.Retire(mb);
                }
            }
            m_transform.DetachFromParent();
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components) c.m_destroyed = true;
                go.m_destroyed = true;
            }
        }

        internal void CollectHierarchy(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in m_transform.m_children) child.m_gameObject.CollectHierarchy(into);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
            {
                if (c.GetType().Name == type) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            return FindInChildren<T>(includeInactive);
        }

        private T FindInChildren<T>(bool includeInactive)
        {
            if (includeInactive || m_activeSelf)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
                foreach (Transform child in m_transform.m_children)
                {
                    T found = child.m_gameObject.FindInChildren<T>(includeInactive);
                    if (found != null) return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (!includeInactive && !activeInHierarchy) return;
            CollectInChildren(includeInactive, result);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !m_activeSelf) return;
            foreach (Component c in m_components)
            {
                if (c is T t) result.Add(t);
            }
            foreach (Transform child in m_transform.m_children) child.m_gameObject.CollectInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }
}
