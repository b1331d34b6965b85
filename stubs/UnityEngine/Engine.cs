// Stand-in for Unity's player loop (the stand-in's own driver): object registry, messages, frames, destruction, Reset.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the stand-in engine. The host calls Frame(dt) for each frame and Reset() between runs; an exception thrown by
    /// a message goes to OnError and does not stop the frame.
    /// </summary>
    public static class Engine
    {
        /// <summary>Receives every exception a message (Awake, Update, OnDestroy...) throws. Default: written to stderr.</summary>
        public static Action<Exception> OnError = e => Console.Error.WriteLine("Exception in a Unity message: " + e);

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Camera> s_cameras = new List<Camera>();
        private static readonly List<Object> s_pending = new List<Object>();
        private static readonly List<KeyValuePair<Object, double>> s_timed = new List<KeyValuePair<Object, double>>();
        private static int s_deadObjects;
        private static int s_deadBehaviours;
        private static int s_deadColliders;

        /// <summary>
        /// One frame: Time advances by dt; pending Start calls; FixedUpdate, Update and LateUpdate on every enabled behaviour of
        /// an active object; then the objects destroyed this frame (or due from Destroy(obj, t)) are destroyed.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);

            MonoBehaviour[] snapshot = Behaviours();
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.m_destroyed || b.m_started || !b.m_awoken || !b.m_enabled || !b.m_gameObject.activeInHierarchy) continue;
                b.m_started = true;
                // Start is invoked by reflection and its return value is dropped, so the body of
                // an IEnumerator Start never runs here, whereas Unity starts it as a coroutine.
                Send(b, b.m_messages.Start);
            }
            // FixedUpdate runs exactly once per Frame call here, whatever dt is, whereas Unity
            // runs it on a fixed timestep, zero, one or several times per rendered frame.
            RunPhase(Behaviours(), Message.FixedUpdate);
            RunPhase(Behaviours(), Message.Update);
            RunPhase(Behaviours(), Message.LateUpdate);
            FlushDestroyed();
        }

        /// <summary>Destroys every object at once (OnDisable/OnDestroy run), forgets pending destroys and sets Time back to 0.</summary>
        public static void Reset()
        {
            for (int round = 0; round < 10; round++)
            {
                var roots = new List<GameObject>();
                foreach (GameObject go in s_objects)
                {
                    if (!go.m_destroyed && go.transform.m_parent == null) roots.Add(go);
                }
                if (roots.Count == 0) break;
                foreach (GameObject go in roots) DestroyNow(go);
            }
            foreach (GameObject go in s_objects) go.m_destroyed = true;
            s_objects.Clear();
            s_behaviours.Clear();
            s_colliders.Clear();
            s_cameras.Clear();
            s_pending.Clear();
            s_timed.Clear();
            s_deadObjects = s_deadBehaviours = s_deadColliders = 0;
            Physics.ClearIgnored();
            Time.ResetClock();
        }

        private enum Message
        {
            FixedUpdate,
            Update,
            LateUpdate
        }

        private static void RunPhase(MonoBehaviour[] snapshot, Message message)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                MethodInfo method = message == Message.Update ? b.m_messages.Update
                    : message == Message.FixedUpdate ? b.m_messages.FixedUpdate : b.m_messages.LateUpdate;
                if (method == null || b.m_destroyed || !b.m_started || !b.m_enabled || !b.m_gameObject.activeInHierarchy) continue;
                Send(b, method);
            }
        }

        private static MonoBehaviour[] Behaviours()
        {
            if (s_deadBehaviours > 0)
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                s_deadBehaviours = 0;
            }
            return s_behaviours.ToArray();
        }

        internal static List<GameObject> LiveObjects()
        {
            if (s_deadObjects > 0)
            {
                s_objects.RemoveAll(g => g.m_destroyed);
                s_deadObjects = 0;
            }
            return new List<GameObject>(s_objects);
        }

        internal static List<Collider> LiveColliders()
        {
            if (s_deadColliders > 0)
            {
                s_colliders.RemoveAll(c => c.m_destroyed);
                s_deadColliders = 0;
            }
            return s_colliders;
        }

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour b) s_behaviours.Add(b);
            if (component is Collider c) s_colliders.Add(c);
            if (component is Camera cam) s_cameras.Add(cam);
        }

        // ---- messages ----

        /// <summary>The message methods of one MonoBehaviour type, found once by name (any access, base types included).</summary>
        internal sealed class Messages
        {
            private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

            public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy;

            public static Messages For(Type type)
            {
                lock (s_cache)
                {
                    if (s_cache.TryGetValue(type, out Messages found)) return found;
                    var messages = new Messages
                    {
                        Awake = Find(type, "Awake"),
                        Start = Find(type, "Start"),
                        Update = Find(type, "Update"),
                        FixedUpdate = Find(type, "FixedUpdate"),
                        LateUpdate = Find(type, "LateUpdate"),
                        OnEnable = Find(type, "OnEnable"),
                        OnDisable = Find(type, "OnDisable"),
                        OnDestroy = Find(type, "OnDestroy")
                    };
                    s_cache[type] = messages;
                    return messages;
                }
            }

            private static MethodInfo Find(Type type, string name)
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(name, Flags, null, Type.EmptyTypes, null);
                    if (method != null && !method.IsGenericMethodDefinition) return method;
                }
                return null;
            }
        }

        private static void Send(MonoBehaviour b, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                OnError?.Invoke(e.InnerException ?? e);
            }
        }

        /// <summary>Awake then OnEnable (if enabled), for a behaviour whose GameObject is active in the hierarchy.</summary>
        internal static void Awaken(MonoBehaviour b)
        {
            if (b.m_destroyed) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, b.m_messages.Awake);
            }
            if (!b.m_destroyed && b.m_enabled && !b.m_enableSent && b.m_gameObject.activeInHierarchy)
            {
                b.m_enableSent = true;
                Send(b, b.m_messages.OnEnable);
            }
        }

        /// <summary>go has just become active in the hierarchy: Awake/OnEnable for it and its active descendants.</summary>
        internal static void Activate(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour b) Awaken(b);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.m_gameObject.m_activeSelf) Activate(child.m_gameObject);
            }
        }

        /// <summary>go has just stopped being active in the hierarchy: OnDisable for it and its descendants.</summary>
        internal static void Deactivate(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour b && b.m_enableSent && !b.m_destroyed)
                {
                    b.m_enableSent = false;
                    Send(b, b.m_messages.OnDisable);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.m_gameObject.m_activeSelf) Deactivate(child.m_gameObject);
            }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.m_destroyed || !b.m_awoken || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy) return;
            if (b.m_enabled && !b.m_enableSent)
            {
                b.m_enableSent = true;
                Send(b, b.m_messages.OnEnable);
            }
            else if (!b.m_enabled && b.m_enableSent)
            {
                b.m_enableSent = false;
                Send(b, b.m_messages.OnDisable);
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f) s_timed.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + t));
            else if (!s_pending.Contains(obj)) s_pending.Add(obj);
        }

        private static void FlushDestroyed()
        {
            for (int i = s_timed.Count - 1; i >= 0; i--)
            {
                if (s_timed[i].Value <= Time.timeAsDouble + 1E-9)
                {
                    if (!s_pending.Contains(s_timed[i].Key)) s_pending.Add(s_timed[i].Key);
                    s_timed.RemoveAt(i);
                }
            }
            for (int round = 0; round < 100 && s_pending.Count > 0; round++)
            {
                Object[] batch = s_pending.ToArray();
                s_pending.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy its GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_destroying) return;
            MarkDestroying(go);
            if (go.activeInHierarchy) Deactivate(go);
            SendOnDestroy(go);
            go.transform.m_parent?.m_children.Remove(go.transform);
            go.transform.m_parent = null;
            MarkDestroyed(go);
        }

        private static void MarkDestroying(GameObject go)
        {
            go.m_destroying = true;
            foreach (Transform child in go.transform.m_children) MarkDestroying(child.m_gameObject);
        }

        private static void SendOnDestroy(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour b) SendOnDestroy(b);
            }
            foreach (Transform child in go.transform.m_children.ToArray()) SendOnDestroy(child.m_gameObject);
        }

        /// <summary>OnDestroy once, and only for a behaviour whose Awake ran.</summary>
        private static void SendOnDestroy(MonoBehaviour b)
        {
            if (!b.m_awoken || b.m_destroySent || b.m_destroyed) return;
            b.m_destroySent = true;
            Send(b, b.m_messages.OnDestroy);
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (Transform child in go.transform.m_children.ToArray()) MarkDestroyed(child.m_gameObject);
            foreach (Component c in go.m_components) Forget(c);
            go.m_destroyed = true;
            s_deadObjects++;
            s_pending.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.m_enableSent)
                {
                    b.m_enableSent = false;
                    Send(b, b.m_messages.OnDisable);
                }
                SendOnDestroy(b);
            }
            if (c.m_destroyed) return;
            c.m_gameObject?.m_components.Remove(c);
            Forget(c);
        }

        private static void Forget(Component c)
        {
            if (c.m_destroyed) return;
            c.m_destroyed = true;
            if (c is MonoBehaviour) s_deadBehaviours++;
            if (c is Collider) s_deadColliders++;
            if (c is Camera cam) s_cameras.Remove(cam);
        }
    }
}
