// Stand-in for UnityEngine.GameObject: components, layer, tag, active state and its Awake/OnEnable/OnDisable effects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_destroying;
        private Transform m_transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform), true)
        {
        }

        /// <summary>A RectTransform among the types replaces the plain Transform, as in Unity.</summary>
        public GameObject(string name, params Type[] components) : this(name, TransformTypeOf(components), true)
        {
            foreach (Type type in components)
            {
                if (type != null && !typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            m_transform = (Transform)Activator.CreateInstance(transformType, true);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (register) Engine.Register(this);
        }

        private static Type TransformTypeOf(Type[] components)
        {
            if (components != null)
            {
                foreach (Type type in components)
                    if (type != null && typeof(Transform).IsAssignableFrom(type)) return type;
            }
            return typeof(Transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;

        /// <summary>A layer index of the LayerMask table (0..31).</summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined
        /// in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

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
            if (m_destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Engine.Activate(this);
            else Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject " + name);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return null;
                ReplaceTransform(componentType);
                return m_transform;
            }
            // [RequireComponent] on the added type is not honoured here, so only the requested
            // component is created, whereas Unity first adds the components it requires.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Engine.Register(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                Engine.Awaken(behaviour);
            return component;
        }

        /// <summary>Swaps the plain Transform for a RectTransform, keeping its place, pose and children.</summary>
        private void ReplaceTransform(Type transformType)
        {
            Transform old = m_transform;
            var fresh = (Transform)Activator.CreateInstance(transformType, true);
            fresh.m_gameObject = this;
            fresh.m_localPosition = old.m_localPosition;
            fresh.m_localRotation = old.m_localRotation;
            fresh.m_localScale = old.m_localScale;
            fresh.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                int index = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[index] = fresh;
            }
            fresh.m_children.AddRange(old.m_children);
            foreach (Transform child in fresh.m_children)
                child.m_parent = fresh;
            old.m_children.Clear();
            old.m_parent = null;
            old.m_destroyed = true;
            m_components[0] = fresh;
            m_transform = fresh;
        }

        internal void SetTransform(Transform transform) => m_transform = transform;

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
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

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>This object first, then its children depth-first; inactive objects only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(includeInactive, result);
            return result.ToArray();
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
            {
                if (c is T t) result.Add(t);
            }
            foreach (Transform child in m_transform.m_children)
                child.m_gameObject.CollectInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        /// <summary>This object first, then its parents; inactive objects only with includeInactive.</summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>The first active GameObject with that name, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.LiveObjects())
            {
                // Only the whole name is compared, so a path such as "Parent/Child", which Unity
                // resolves through the hierarchy, matches only an object literally named that way.
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }
    }
}
