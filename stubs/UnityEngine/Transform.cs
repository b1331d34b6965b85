// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        /// <summary>Change stamps for the physics caches: every change of a local value or parent takes the next clock value.</summary>
        internal static long s_clock;
        internal long m_stamp = ++s_clock;

        internal void Touch() => m_stamp = ++s_clock;

        /// <summary>The latest change anywhere up the chain of parents.</summary>
        internal long ChainStamp()
        {
            long stamp = m_stamp;
            for (Transform t = m_parent; t != null; t = t.m_parent)
            {
                if (t.m_stamp > stamp) stamp = t.m_stamp;
            }
            return stamp;
        }

        public Vector3 localPosition
        {
            get => m_localPosition;
            set
            {
                m_localPosition = value;
                Touch();
            }
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set
            {
                m_localRotation = value.normalized;
                Touch();
            }
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set
            {
                m_localScale = value;
                Touch();
            }
        }

        public Vector3 localEulerAngles
        {
            get => m_localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>The product of the scales up the hierarchy (rotation skew ignored).</summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        /// <summary>
        /// Enumerates a copy of the child list, so reparenting or destroying children inside the
        /// loop does not disturb it; Unity's enumerator walks the live children by index, where
        /// such changes shift or skip entries.
        /// </summary>
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Reparents; activation changes this causes send Awake/OnEnable or OnDisable as in Unity.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: " + parent.name + " is a child of " + name);
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = m_gameObject.activeInHierarchy;

            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            Touch();

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }

            bool isActive = m_gameObject.activeInHierarchy;
            if (wasActive != isActive)
            {
                if (isActive) Engine.Activate(m_gameObject);
                else Engine.Deactivate(m_gameObject);
            }
        }

        /// <summary>Reparents keeping local values, with no messages (Instantiate sends them once the copy is complete).</summary>
        internal void SetParentQuiet(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            Touch();
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            Vector3 local = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Divide(local.x, m_localScale.x), Divide(local.y, m_localScale.y), Divide(local.z, m_localScale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 to = worldPosition - position;
            if (to.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(to, worldUp);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion by = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_localRotation * by;
            else rotation = by * rotation;
        }

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion by = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = m_localRotation * by;
            else rotation = by * rotation;
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
            => position += relativeTo == Space.Self ? TransformDirection(translation) : translation;
    }

    /// <summary>A Transform with a UI rectangle; anchoredPosition is the x, y of localPosition.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// In Unity anchoredPosition is measured from the anchors' reference point, so it differs
        /// from localPosition whenever the anchors are not at the parent rect's pivot; this stub
        /// ignores anchorMin, anchorMax, pivot and sizeDelta here.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(m_localPosition.x, m_localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, m_localPosition.z);
        }

        internal override void CopyEngineState(Component source)
        {
            var rect = (RectTransform)source;
            sizeDelta = rect.sizeDelta;
            anchorMin = rect.anchorMin;
            anchorMax = rect.anchorMax;
            pivot = rect.pivot;
        }
    }
}
