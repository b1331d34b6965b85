// Stand-in for Unity physics queries: colliders (box, sphere, capsule, mesh-as-box, terrain height field), Physics, RaycastHit, LayerMask, Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>The transform of the hit collider's Rigidbody if it has one, else the collider's, as in Unity.</summary>
        public Transform transform
        {
            get
            {
                if (collider == null) return null;
                Rigidbody body = collider.attachedRigidbody;
                return body != null ? body.transform : collider.transform;
            }
        }

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>Layer names over a fixed table (Unity's built-in layers and the game's).</summary>
    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[1] = "TransparentFX";
            s_names[2] = "Ignore Raycast";
            s_names[4] = "Water";
            s_names[5] = "UI";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
            s_names[14] = "character_trigger";
            s_names[15] = "static_solid";
            s_names[16] = "piece_nonsolid";
            s_names[17] = "character_net";
            s_names[19] = "hitbox";
            s_names[20] = "character_noenv";
            s_names[21] = "vehicle";
            s_names[22] = "Default_small";
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>The layer index of a name, -1 if the table has no such layer.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_names[i] != null && s_names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>Holds its body state; there is no simulation (movers move their transforms). position/rotation are the transform's.</summary>
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_useGravity = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Only stored: nothing here ever integrates these velocities or applies gravity, whereas
        /// Unity's physics step moves the body by them.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public bool useGravity
        {
            get => m_useGravity;
            set => m_useGravity = value;
        }
    }

    /// <summary>
    /// A shape scaled and rotated by its transform. Queries only see colliders that are enabled, on an active GameObject,
    /// on a layer of the mask, and (when triggers are excluded) not triggers.
    /// </summary>
    public class Collider : Component
    {
        [SerializeField] private bool m_enabled = true;
        [SerializeField] private bool m_isTrigger;

        // World pose and bounds, recomputed when the transform chain or the shape changed since they were taken.
        private long m_cachedAt = -1;
        internal Vector3 m_worldPosition;
        internal Quaternion m_worldRotation;
        private Quaternion m_inverseRotation;
        internal Vector3 m_worldScale;
        internal Bounds m_worldBounds;

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public bool isTrigger
        {
            get => m_isTrigger;
            set => m_isTrigger = value;
        }

        /// <summary>The Rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => m_gameObject.GetComponentInParent<Rigidbody>(true);

        /// <summary>World-space axis-aligned bounds of the shape.</summary>
        public Bounds bounds
        {
            // Always computes the shape's box from the cached pose, even when the collider is
            // disabled or its GameObject inactive, whereas Unity returns an empty box in those
            // cases.
            get
            {
                Refresh();
                return m_worldBounds;
            }
        }

        /// <summary>The nearest point of the shape; the position itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Refresh();
            return ClosestPointOnShape(position);
        }

        internal void ShapeChanged() => m_cachedAt = -1;

        /// <summary>Sets a field of the shape and marks the shape changed.</summary>
        internal void SetShape<T>(ref T field, T value)
        {
            field = value;
            ShapeChanged();
        }

        internal void Refresh()
        {
            Transform t = transform;
            if (m_cachedAt >= 0 && t.ChainStamp() <= m_cachedAt) return;
            m_worldPosition = t.position;
            m_worldRotation = t.rotation;
            m_inverseRotation = Quaternion.Inverse(m_worldRotation);
            Vector3 s = t.lossyScale;
            m_worldScale = s;
            m_worldBounds = ComputeWorldShape();
            m_cachedAt = Transform.s_clock;
        }

        /// <summary>A local point of this collider's transform in the world (from the cached pose).</summary>
        internal Vector3 ToWorld(Vector3 local) => m_worldPosition + m_worldRotation * Vector3.Scale(m_worldScale, local);

        internal Vector3 ToLocal(Vector3 world)
        {
            Vector3 v = m_inverseRotation * (world - m_worldPosition);
            return new Vector3(Divide(v.x, m_worldScale.x), Divide(v.y, m_worldScale.y), Divide(v.z, m_worldScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>Takes the shape's world data from the cached pose and returns its bounds.</summary>
        internal virtual Bounds ComputeWorldShape() => new Bounds(m_worldPosition, Vector3.zero);

        // The members below expect Refresh to have run.

        internal virtual Vector3 ClosestPointOnShape(Vector3 p) => m_worldPosition;

        /// <summary>First entry of a ray (unit direction) into the shape; a ray starting inside does not hit.</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            return false;
        }

        internal virtual float DistanceTo(Vector3 p) => (p - ClosestPointOnShape(p)).magnitude;

        internal virtual bool OverlapsSphere(Vector3 centre, float radius) => DistanceTo(centre) <= radius;

        /// <summary>Convex shapes: the distance to a segment's points is convex along it, so a golden-section search finds its minimum.</summary>
        internal virtual bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            if (DistanceTo(a) <= radius || DistanceTo(b) <= radius) return true;
            const float Ratio = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - Ratio * (hi - lo), x2 = lo + Ratio * (hi - lo);
            float f1 = DistanceTo(Vector3.LerpUnclamped(a, b, x1)), f2 = DistanceTo(Vector3.LerpUnclamped(a, b, x2));
            for (int i = 0; i < 40 && hi - lo > 1E-4f; i++)
            {
                if (Math.Min(f1, f2) <= radius) return true;
                if (f1 < f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - Ratio * (hi - lo);
                    f1 = DistanceTo(Vector3.LerpUnclamped(a, b, x1));
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + Ratio * (hi - lo);
                    f2 = DistanceTo(Vector3.LerpUnclamped(a, b, x2));
                }
            }
            return Math.Min(f1, f2) <= radius;
        }
    }

    /// <summary>A box given by its center and size (local space): a BoxCollider, or a MeshCollider, which the stand-in has no meshes for.</summary>
    public abstract class BoxShapedCollider : Collider
    {
        [SerializeField] private Vector3 m_center = Vector3.zero;
        [SerializeField] private Vector3 m_size = Vector3.one;

        public Vector3 center
        {
            get => m_center;
            set => SetShape(ref m_center, value);
        }

        public Vector3 size
        {
            get => m_size;
            set => SetShape(ref m_size, value);
        }

        internal override Bounds ComputeWorldShape()
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(ToWorld(center - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(ToWorld(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        internal override Vector3 ClosestPointOnShape(Vector3 p)
        {
            Vector3 local = ToLocal(p);
            var box = new Bounds(center, size);
            if (box.Contains(local)) return p;
            return ToWorld(box.ClosestPoint(local));
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            normal = Vector3.up;
            distance = 0f;
            Vector3 lo = ToLocal(origin);
            // Local change per world metre along the ray, so the slab parameter is the world distance.
            Vector3 ld = ToLocal(origin + direction) - lo;
            var box = new Bounds(center, size);
            if (box.Contains(lo) || !box.IntersectRay(lo, ld, out distance) || distance > maxDistance) return false;
            Vector3 hit = lo + ld * distance;
            Vector3 min = box.min, max = box.max;
            float best = float.MaxValue;
            var localNormal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float extent = Math.Max(max[i] - min[i], 1E-6f);
                float dLo = Math.Abs(hit[i] - min[i]) / extent, dHi = Math.Abs(hit[i] - max[i]) / extent;
                if (dLo < best)
                {
                    best = dLo;
                    localNormal = Vector3.zero;
                    localNormal[i] = -1f;
                }
                if (dHi < best)
                {
                    best = dHi;
                    localNormal = Vector3.zero;
                    localNormal[i] = 1f;
                }
            }
            normal = (m_worldRotation * localNormal).normalized;
            return true;
        }
    }

    public class BoxCollider : BoxShapedCollider
    {
    }

    /// <summary>The stand-in has no meshes: a MeshCollider acts as a box given by its center and size (local space).</summary>
    public class MeshCollider : BoxShapedCollider
    {
        /// <summary>
        /// Only stored: queries treat the collider as its box whether or not convex is set, whereas
        /// Unity's MeshCollider follows the mesh and changes how its queries behave with this flag.
        /// </summary>
        [SerializeField] private bool m_convex;

        public bool convex
        {
            get => m_convex;
            set => m_convex = value;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_center = Vector3.zero;
        [SerializeField] private float m_radius = 0.5f;
        private Vector3 m_c;
        private float m_r;

        public Vector3 center
        {
            get => m_center;
            set => SetShape(ref m_center, value);
        }

        public float radius
        {
            get => m_radius;
            set => SetShape(ref m_radius, value);
        }

        internal override Bounds ComputeWorldShape()
        {
            Vector3 s = m_worldScale;
            m_c = ToWorld(m_center);
            m_r = m_radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(m_c, new Vector3(m_r, m_r, m_r) * 2f);
        }

        internal override Vector3 ClosestPointOnShape(Vector3 p)
        {
            Vector3 d = p - m_c;
            return d.sqrMagnitude <= m_r * m_r ? p : m_c + d.normalized * m_r;
        }

        internal override float DistanceTo(Vector3 p) => Math.Max(0f, (p - m_c).magnitude - m_r);

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            Vector3 oc = origin - m_c;
            float b = Vector3.Dot(oc, direction);
            float cc = oc.sqrMagnitude - m_r * m_r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            normal = (origin + direction * t - m_c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_center = Vector3.zero;
        [SerializeField] private float m_radius = 0.5f;
        [SerializeField] private float m_height = 2f;
        [SerializeField] private int m_direction = 1;
        private Vector3 m_a, m_b;
        private float m_r;

        public Vector3 center
        {
            get => m_center;
            set => SetShape(ref m_center, value);
        }

        public float radius
        {
            get => m_radius;
            set => SetShape(ref m_radius, value);
        }

        public float height
        {
            get => m_height;
            set => SetShape(ref m_height, value);
        }

        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction
        {
            get => m_direction;
            set => SetShape(ref m_direction, value);
        }

        /// <summary>The world segment between the centres of the two end spheres, and the world radius.</summary>
        internal override Bounds ComputeWorldShape()
        {
            Vector3 s = m_worldScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            int d = Mathf.Clamp(m_direction, 0, 2);
            var axis = Vector3.zero;
            axis[d] = 1f;
            float axial = s[d];
            float radial = Math.Max(s[(d + 1) % 3], s[(d + 2) % 3]);
            m_r = m_radius * radial;
            float half = Math.Max(0f, m_height * axial * 0.5f - m_r);
            Vector3 c = ToWorld(m_center);
            Vector3 worldAxis = m_worldRotation * axis;
            m_a = c - worldAxis * half;
            m_b = c + worldAxis * half;
            var box = new Bounds(m_a, new Vector3(m_r, m_r, m_r) * 2f);
            box.Encapsulate(new Bounds(m_b, new Vector3(m_r, m_r, m_r) * 2f));
            return box;
        }

        private Vector3 ClosestOnSegment(Vector3 p)
        {
            Vector3 ab = m_b - m_a;
            float sq = ab.sqrMagnitude;
            if (sq < 1E-12f) return m_a;
            return m_a + ab * Mathf.Clamp01(Vector3.Dot(p - m_a, ab) / sq);
        }

        internal override Vector3 ClosestPointOnShape(Vector3 p)
        {
            Vector3 q = ClosestOnSegment(p);
            Vector3 d = p - q;
            return d.sqrMagnitude <= m_r * m_r ? p : q + d.normalized * m_r;
        }

        internal override float DistanceTo(Vector3 p) => Math.Max(0f, (p - ClosestOnSegment(p)).magnitude - m_r);

        /// <summary>Sphere tracing along the ray with the capsule's exact distance.</summary>
        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            if ((origin - ClosestOnSegment(origin)).magnitude <= m_r) return false;
            float t = 0f;
            for (int i = 0; i < 200 && t <= maxDistance; i++)
            {
                Vector3 p = origin + direction * t;
                Vector3 q = ClosestOnSegment(p);
                float d = (p - q).magnitude - m_r;
                if (d < 1E-4f)
                {
                    distance = t;
                    normal = (p - q).normalized;
                    return true;
                }
                t += d;
            }
            return false;
        }
    }

    /// <summary>
    /// The ground as a height field: heightAt(x, z) is the world height of the ground there (null: flat at the transform's
    /// height). Everything below the ground is inside it.
    /// </summary>
    public class TerrainCollider : Collider
    {
        /// <summary>
        /// Unity's TerrainCollider reads heights from its TerrainData; this stub reads them from
        /// the heightAt delegate, and uses the transform's height when the delegate is null.
        /// </summary>
        public Func<float, float, float> heightAt;

        private const float Step = 0.25f;
        private const float FarLimit = 5000f;

        public float HeightAt(float x, float z) => heightAt != null ? heightAt(x, z) : transform.position.y;

        internal override Bounds ComputeWorldShape()
            => new Bounds(new Vector3(m_worldPosition.x, HeightAt(m_worldPosition.x, m_worldPosition.z), m_worldPosition.z),
                new Vector3(2f * FarLimit, 2f * FarLimit, 2f * FarLimit));

        internal override void CopyEngineState(Component source) => heightAt = ((TerrainCollider)source).heightAt;

        internal override Vector3 ClosestPointOnShape(Vector3 p)
        {
            float h = HeightAt(p.x, p.z);
            return p.y <= h ? p : new Vector3(p.x, h, p.z);
        }

        internal override float DistanceTo(Vector3 p) => Math.Max(0f, p.y - HeightAt(p.x, p.z));

        /// <summary>True when the sphere's lowest point over the centre or over rings of points around it reaches the ground.</summary>
        internal override bool OverlapsSphere(Vector3 c, float radius)
        {
            if (c.y - radius <= HeightAt(c.x, c.z)) return true;
            foreach (float ring in new[] { 0.5f, 0.9f })
            {
                float d = radius * ring;
                float bottom = c.y - (float)Math.Sqrt(radius * radius - d * d);
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 0.25f;
                    if (HeightAt(c.x + (float)Math.Cos(angle) * d, c.z + (float)Math.Sin(angle) * d) >= bottom) return true;
                }
            }
            return false;
        }

        internal override bool OverlapsCapsule(Vector3 a, Vector3 b, float radius)
        {
            int steps = Math.Max(1, (int)Math.Ceiling((b - a).magnitude / Math.Max(0.05f, radius * 0.5f)));
            for (int i = 0; i <= steps; i++)
            {
                if (OverlapsSphere(Vector3.Lerp(a, b, i / (float)steps), radius)) return true;
            }
            return false;
        }

        /// <summary>Marches along the ray in small steps until it is below the ground, then bisects; a ray starting below does not hit.</summary>
        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.up;
            float above = origin.y - HeightAt(origin.x, origin.z);
            if (above < 0f) return false;
            float limit = Math.Min(maxDistance, FarLimit);
            if (Math.Abs(direction.x) < 1E-6f && Math.Abs(direction.z) < 1E-6f)
            {
                if (direction.y >= 0f || above > limit * -direction.y) return false;
                distance = above / -direction.y;
            }
            else
            {
                float prev = 0f;
                bool found = false;
                for (float t = Step; ; t += Step)
                {
                    if (t > limit) t = limit;
                    Vector3 p = origin + direction * t;
                    if (p.y <= HeightAt(p.x, p.z))
                    {
                        float lo = prev, hi = t;
                        for (int i = 0; i < 24; i++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            Vector3 m = origin + direction * mid;
                            if (m.y <= HeightAt(m.x, m.z)) hi = mid;
                            else lo = mid;
                        }
                        distance = hi;
                        found = true;
                        break;
                    }
                    prev = t;
                    if (t >= limit) break;
                }
                if (!found) return false;
            }
            Vector3 hit = origin + direction * distance;
            normal = NormalAt(hit.x, hit.z);
            return true;
        }

        /// <summary>The ground's normal from the slope of the height field.</summary>
        public Vector3 NormalAt(float x, float z)
        {
            const float E = 0.05f;
            float dx = (HeightAt(x + E, z) - HeightAt(x - E, z)) / (2f * E);
            float dz = (HeightAt(x, z + E) - HeightAt(x, z - E)) / (2f * E);
            return new Vector3(-dx, 1f, -dz).normalized;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal see triggers.</summary>
        public static bool queriesHitTriggers = true;

        private static readonly HashSet<long> s_ignored = new HashSet<long>();

        private static bool Eligible(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c.m_destroyed || !c.enabled || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.m_gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        /// <summary>The nearest hit along the ray among the colliders on the mask.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            if (direction.sqrMagnitude < 1E-12f || maxDistance < 0f) return false;
            direction = direction.normalized;
            // The segment's box (the ray's reach, capped) rejects far colliders cheaply.
            float reach = Math.Min(maxDistance, 1E5f);
            Vector3 end = origin + direction * reach;
            Vector3 segMin = Vector3.Min(origin, end), segMax = Vector3.Max(origin, end);
            foreach (Collider c in Engine.LiveColliders())
            {
                if (!Eligible(c, layerMask, q)) continue;
                if (!(c is TerrainCollider))
                {
                    Bounds b = c.bounds;
                    Vector3 bMin = b.min, bMax = b.max;
                    if (bMin.x > segMax.x + 0.01f || bMax.x < segMin.x - 0.01f || bMin.y > segMax.y + 0.01f || bMax.y < segMin.y - 0.01f
                        || bMin.z > segMax.z + 0.01f || bMax.z < segMin.z - 0.01f) continue;
                    b.Expand(0.02f);
                    if (!b.IntersectRay(origin, direction, out float enter) || enter > maxDistance) continue;
                }
                if (!c.RaycastShape(origin, direction, maxDistance, out float distance, out Vector3 normal)) continue;
                if (found && distance >= nearest.distance) continue;
                nearest = new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = c };
                found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Engine.LiveColliders())
            {
                if (Eligible(c, layerMask, queryTriggerInteraction) && SphereTouches(c, position, radius)) return true;
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (Collider c in Engine.LiveColliders())
            {
                if (Eligible(c, layerMask, queryTriggerInteraction) && SphereTouches(c, position, radius)) result.Add(c);
            }
            return result.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var reach = new Bounds(start, Vector3.zero);
            reach.Encapsulate(end);
            reach.Expand(radius * 2f);
            foreach (Collider c in Engine.LiveColliders())
            {
                if (!Eligible(c, layerMask, queryTriggerInteraction)) continue;
                if (!(c is TerrainCollider) && !c.bounds.Intersects(reach)) continue;
                if (c.OverlapsCapsule(start, end, radius)) return true;
            }
            return false;
        }

        private static bool SphereTouches(Collider c, Vector3 position, float radius)
        {
            if (!(c is TerrainCollider) && c.bounds.SqrDistance(position) > radius * radius) return false;
            return c.OverlapsSphere(position, radius);
        }

        /// <summary>Records (or clears) the pair; GetIgnoreCollision reads it back. There is no simulation to apply it to.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            long key = PairKey(collider1, collider2);
            if (ignore) s_ignored.Add(key);
            else s_ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => !(collider1 is null) && !(collider2 is null) && s_ignored.Contains(PairKey(collider1, collider2));

        private static long PairKey(Collider a, Collider b)
        {
            int x = Math.Min(a.GetInstanceID(), b.GetInstanceID()), y = Math.Max(a.GetInstanceID(), b.GetInstanceID());
            return ((long)x << 32) | (uint)y;
        }

        internal static void ClearIgnored() => s_ignored.Clear();
    }
}
