// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the parts of a GameObject and their lifecycle state.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null) m_gameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>Engine state that Instantiate copies besides the serialized fields (most built-in parts need none).</summary>
        internal virtual void CopyEngineState(Component source)
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        /// <summary>A disabled behaviour gets no Start, Update, FixedUpdate or LateUpdate; toggling sends OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour behaviour) Engine.EnabledChanged(behaviour);
            }
        }
    }

    /// <summary>Gets Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable and OnDestroy by name from Engine.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal Engine.Messages m_messages;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableSent;
        internal bool m_destroySent;

        public MonoBehaviour()
        {
            m_messages = Engine.Messages.For(GetType());
        }
    }
}
