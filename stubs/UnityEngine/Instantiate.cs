// Stand-in for Unity's Instantiate: clones a hierarchy, copies serialized fields with references remapped, then runs Awake.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Copy rule (Unity's serialization, simplified): public instance fields that are not readonly and not [NonSerialized],
    /// and non-public fields marked [SerializeField]. Values: primitives, enums, strings and structs are copied; references
    /// to UnityEngine.Objects inside the cloned hierarchy are remapped to their clones, others kept; arrays and List&lt;T&gt;
    /// become new collections of copied elements; [Serializable] plain classes (not System types) are deep-copied with a
    /// cycle map. Other fields (delegates, dictionaries, interfaces, non-serializable classes) keep what the field
    /// initializer of the fresh instance left. Properties are not copied.
    /// </summary>
    internal sealed class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private readonly Dictionary<object, object> m_map = new Dictionary<object, object>(ReferenceComparer.Instance);
        private readonly List<KeyValuePair<Component, Component>> m_pairs = new List<KeyValuePair<Component, Component>>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, bool placed, Vector3 position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var cloner = new Cloner();
            GameObject clone = cloner.CloneTree(source, null);
            clone.name = source.name + "(Clone)";
            Transform src = source.transform, dst = clone.transform;
            if (placed)
            {
                dst.SetParentQuiet(parent);
                dst.position = position;
                dst.rotation = rotation;
            }
            else if (parent != null && !worldSpace)
            {
                dst.SetParentQuiet(parent);
            }
            else
            {
                Vector3 worldPosition = src.position;
                Quaternion worldRotation = src.rotation;
                dst.SetParentQuiet(parent);
                dst.position = worldPosition;
                dst.rotation = worldRotation;
            }

            foreach (KeyValuePair<Component, Component> pair in cloner.m_pairs)
            {
                cloner.CopyFields(pair.Key, pair.Value);
                pair.Value.CopyEngineState(pair.Key);
            }
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return original is GameObject ? clone : (Object)cloner.m_map[original];
        }

        /// <summary>Creates the GameObjects and components of the copy, with no message sent yet.</summary>
        private GameObject CloneTree(GameObject source, Transform parent)
        {
            Transform st = source.transform;
            var copy = new GameObject(source.name, st.GetType(), true)
            {
                layer = source.layer,
                tag = source.tag,
                hideFlags = source.hideFlags
            };
            copy.m_activeSelf = source.m_activeSelf;
            Transform ct = copy.transform;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            ct.CopyEngineState(st);
            if (parent != null)
            {
                ct.m_parent = parent;
                parent.m_children.Add(ct);
            }
            m_map[source] = copy;
            m_map[st] = ct;

            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                if (c is Behaviour b) ((Behaviour)cc).m_enabled = b.m_enabled;
                cc.hideFlags = c.hideFlags;
                copy.m_components.Add(cc);
                Engine.Register(cc);
                m_map[c] = cc;
                m_pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in st.m_children) CloneTree(child.m_gameObject, ct);
            return copy;
        }

        private void CopyFields(object source, object target)
        {
            foreach (FieldInfo field in SerializedFields(source.GetType()))
                field.SetValue(target, CopyValue(field.GetValue(source), field.FieldType));
        }

        private object CopyValue(object value, Type declared)
        {
            // A null field stays null in the clone here, whereas Unity's serializer does not keep
            // null for a field of a [Serializable] plain class and gives the clone a fresh default
            // instance.
            if (value == null) return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return value;
            if (type.IsValueType)
            {
                if (!IsCustomSerializable(type)) return value;
                object boxed = value;
                CopyFields(value, boxed);
                return boxed;
            }
            if (value is Object o)
            {
                return m_map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            // Through m_map, shared and cyclic references to plain objects stay shared in the
            // clone here, whereas Unity serializes such classes inline, so two fields pointing at
            // one instance get separate copies.
            if (m_map.TryGetValue(value, out object seen)) return seen;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                m_map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), element), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                m_map[value] = list;
                foreach (object item in (IList)value) list.Add(CopyValue(item, element));
                return list;
            }
            if (IsCustomSerializable(type))
            {
                object copy = NewInstance(type);
                m_map[value] = copy;
                CopyFields(value, copy);
                return copy;
            }
            return value;
        }

        private static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return FormatterServices.GetUninitializedObject(type);
            }
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out FieldInfo[] found)) return found;
                var list = new List<FieldInfo>();
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(Flags))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (IsCopyable(f.FieldType)) list.Add(f);
                    }
                }
                found = list.ToArray();
                s_fields[type] = found;
                return found;
            }
        }

        private static bool IsCopyable(Type type)
        {
            if (type.IsValueType || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsCopyable(type.GetElementType());
            // Here, arrays and lists whose elements are themselves arrays or lists pass this
            // check, whereas Unity does not serialize nested collections and leaves such fields
            // out.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsCopyable(type.GetGenericArguments()[0]);
            return IsCustomSerializable(type);
        }

        /// <summary>A [Serializable] class or struct of the game, the project or the stand-ins (not a System type, not a delegate).</summary>
        private static bool IsCustomSerializable(Type type)
        {
            if (!type.IsSerializable || type.IsInterface || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.Assembly == typeof(object).Assembly) return false;
            string ns = type.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) return false;
            if (type.IsValueType && ns == "UnityEngine") return false;
            return true;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
