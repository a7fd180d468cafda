// Part of the plain UnityEngine.Object stand-in (not the real engine): the copy that Object.Instantiate makes.
// A GameObject is copied with its whole hierarchy; references that point inside the source hierarchy are remapped to the copies.
// Engine-side components (stand-ins in a UnityEngine/TMPro/... namespace) copy all their fields, like the engine's native state;
// script components copy what the engine serializes: public, non-readonly fields of serializable types (others keep their initial value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class ByReference : IEqualityComparer<object>
        {
            public static readonly ByReference Instance = new ByReference();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, bool> s_hasReferences = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject;
            if (source == null && original is Component component) source = component.gameObject;
            if (source == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ByReference.Instance);
            var plain = new Dictionary<object, object>(ByReference.Instance);
            GameObject clone = CreateShell(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from) CopyComponent(from, (Component)pair.Value, map, plain);
            }

            Transform t = clone.transform;
            Transform s = source.transform;
            if (parent != null) t.AttachRaw(parent);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldPositionStays)
            {
                t.position = s.position;
                t.rotation = s.rotation;
            }

            var all = new List<GameObject>();
            clone.CollectHierarchy(all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour mb) EngineLoop.Register(mb);
                }
            }
            if (clone.activeInHierarchy) clone.PropagateActivation(true);
            return (Object)map[original];
        }

        private static GameObject CreateShell(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            if (source.m_transform.GetType() != typeof(Transform)) go.ReplaceTransform(source.m_transform.GetType());
            map[source] = go;
            foreach (Component c in source.m_components)
            {
                if (c is Transform)
                {
                    map[c] = go.m_transform;
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.m_transform.m_children)
            {
                GameObject childCopy = CreateShell(child.m_gameObject, map);
                childCopy.m_transform.AttachRaw(go.m_transform);
            }
            return go;
        }

        private static void CopyComponent(Component from, Component to, Dictionary<object, object> map, Dictionary<object, object> plain)
        {
            if (from is Transform ft)
            {
                ((Transform)to).CopyLocalFrom(ft);
                for (Type type = from.GetType(); type != typeof(Transform); type = type.BaseType) CopyFields(type, from, to, true, map, plain);
                return;
            }
            if (from is Behaviour fb) ((Behaviour)to).m_enabled = fb.m_enabled;
            for (Type type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                CopyFields(type, from, to, IsEngineType(type), map, plain);
            }
        }

        private static bool IsEngineType(Type type)
        {
            return type.Assembly == typeof(Object).Assembly && !string.IsNullOrEmpty(type.Namespace);
        }

        private static void CopyFields(Type type, object from, object to, bool allFields, Dictionary<object, object> map, Dictionary<object, object> plain)
        {
            foreach (FieldInfo field in type.GetFields(Declared))
            {
                if (field.IsLiteral || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                // Unity also copies private fields marked with SerializeField, but this stub
                // copies public fields only.
                if (!allFields && (!field.IsPublic || field.IsInitOnly || field.IsNotSerialized || !IsSerializable(field.FieldType))) continue;
                field.SetValue(to, CopyValue(field.GetValue(from), map, plain));
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0]);
            if (type.IsInterface || type.IsAbstract || type == typeof(object) || typeof(Delegate).IsAssignableFrom(type)) return false;
            // Any class outside the System and Microsoft namespaces counts as serializable here.
            // Unity also requires the Serializable attribute on a plain class before it copies it.
            return !IsSystemType(type);
        }

        private static bool IsSystemType(Type type)
        {
            string ns = type.Namespace ?? "";
            return ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns.StartsWith("Microsoft", StringComparison.Ordinal);
        }

        private static object CopyValue(object value, Dictionary<object, object> map, Dictionary<object, object> plain)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (value is Object unityObject) return map.TryGetValue(unityObject, out object mapped) ? mapped : unityObject;
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || value is Type) return value;
            if (type.IsValueType)
            {
                if (!HasReferences(type)) return value;
                for (Type t = type; t != null && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(Declared)) field.SetValue(value, CopyValue(field.GetValue(value), map, plain));
                }
                return value;
            }
            // Shared and cyclic references among plain objects stay shared in the copy here.
            // Unity's default serialization writes each such reference out as its own inline
            // value.
            if (plain.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                plain[value] = copy;
                Type element = type.GetElementType();
                if (array.Rank == 1 && !element.IsPrimitive && !element.IsEnum && element != typeof(string))
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, plain), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                plain[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, map, plain));
                return list;
            }
            if (IsSystemType(type))
            {
                object copy = CopyCollection(value, type);
                plain[value] = copy;
                return copy;
            }
            // Every field of a nested plain object is copied here, private and non-serializable
            // ones included. Unity copies only that object's serialized fields.
            object clone = s_memberwiseClone.Invoke(value, null);
            plain[value] = clone;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    if (field.IsLiteral) continue;
                    field.SetValue(clone, CopyValue(field.GetValue(value), map, plain));
                }
            }
            return clone;
        }

        // Dictionaries and sets get their own copy (same comparer, same entries); other library objects are shared.
        private static object CopyCollection(object value, Type type)
        {
            if (!type.IsGenericType) return value;
            Type definition = type.GetGenericTypeDefinition();
            if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>))
            {
                object comparer = type.GetProperty("Comparer").GetValue(value);
                return Activator.CreateInstance(type, value, comparer);
            }
            return value;
        }

        private static bool HasReferences(Type type)
        {
            if (s_hasReferences.TryGetValue(type, out bool result)) return result;
            s_hasReferences[type] = false;
            for (Type t = type; t != null && t != typeof(ValueType) && !result; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    Type f = field.FieldType;
                    if (f.IsPrimitive || f.IsEnum) continue;
                    if (!f.IsValueType || HasReferences(f))
                    {
                        result = true;
                        break;
                    }
                }
            }
            s_hasReferences[type] = result;
            return result;
        }

        // Assets (meshes, clips, materials, scriptable objects …) are copied field by field; they get a new id and "(Clone)".
        private static Object CloneAsset(Object original)
        {
            // Every field of the asset is copied here, not only the serialized fields that Unity's
            // Instantiate carries over.
            var copy = (Object)s_memberwiseClone.Invoke(original, null);
            copy.Register();
            var map = new Dictionary<object, object>(ByReference.Instance);
            var plain = new Dictionary<object, object>(ByReference.Instance);
            for (Type t = original.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    if (field.IsLiteral || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    field.SetValue(copy, CopyValue(field.GetValue(original), map, plain));
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
