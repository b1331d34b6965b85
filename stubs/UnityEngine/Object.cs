// Stand-in for UnityEngine.Object: identity, destroyed-equals-null, Destroy, Instantiate, FindObjectsOfType; plus the serialization attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>A non-public field marked with it is copied by Instantiate.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Editor-only decorations in Unity; here they only let stand-in fields carry them.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class Object
    {
        private static int s_nextInstanceId;

        internal int m_instanceId = ++s_nextInstanceId;
        internal bool m_destroyed;
        private string m_name = "";

        /// <summary>For a Component, the name of its GameObject.</summary>
        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        /// <summary>
        /// Only stored here: this class never reads it, while Unity uses the flags to hide an
        /// object and to keep it from being saved or unloaded.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        public override int GetHashCode() => m_instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return x.m_destroyed;
            if (xNull) return y.m_destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>Destroys at the end of the current frame, or t seconds of game time from now.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        /// <summary>Called by Instantiate for an Object that is neither a GameObject nor a Component.</summary>
        internal virtual Object CloneAsset()
        {
            // A shallow copy: lists, arrays and other objects the fields point to stay shared with
            // the original, and non-serialized fields are copied too, whereas Unity's Instantiate
            // copies an asset through serialization.
            Object copy = (Object)MemberwiseClone();
            copy.GiveFreshIdentity();
            return copy;
        }

        private void GiveFreshIdentity()
        {
            m_instanceId = ++s_nextInstanceId;
            m_destroyed = false;
        }

        public static T Instantiate<T>(T original) where T : Object
            => (T)Cloner.Instantiate(original, null, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Instantiate(original, parent, worldPositionStays, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, true, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, true, true, position, rotation);

        /// <summary>Live objects of type T (GameObjects or components) on active GameObjects, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>(false);
            return all.Length > 0 ? all[0] : null;
        }
    }
}
