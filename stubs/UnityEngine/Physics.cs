// Stand-in for the Unity engine: physics queries (rays, sphere sweeps, overlaps) against colliders, and layers.
using System;
using System.Collections.Generic;
using System.Linq;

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
        public Vector3 point { get; internal set; }

        public Vector3 normal { get; internal set; }

        public float distance { get; internal set; }

        public Collider collider { get; internal set; }

        /// <summary>
        /// This always gives the collider's own transform, whereas Unity gives the attached
        /// Rigidbody's transform when the collider has one, which can be a parent.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>The game's layers by number: one plain table of the names src uses.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come only from this fixed table, while Unity reads them from the project's
        /// layer settings; slots left null have no name, so LayerToName gives "" for them.
        /// </summary>
        private static readonly string[] names = Table();

        private static string[] Table()
        {
            var t = new string[32];
            t[0] = "Default";
            t[2] = "Ignore Raycast";
            t[3] = "Player";
            t[6] = "Props";
            t[8] = "Room";
            t[9] = "InteractableObject";
            t[11] = "Colliders";
            t[12] = "PhysicsObject";
            t[13] = "Triggers";
            t[19] = "Enemies";
            t[22] = "MapRadar";
            t[23] = "ScanNode";
            t[24] = "LineOfSight";
            return t;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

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

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest collider the ray enters; colliders holding the origin are not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>Every collider a sphere moved along the ray touches; those it overlaps at the start
        /// have distance 0, point zero and the normal against the sweep, as Unity reports them.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 along = end - start;
            return Raycast(start, along, out hitInfo, along.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, queryTriggerInteraction).Any(c => c.Shape().DistanceTo(position) <= radius);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape box = Shape.Box(center, orientation, halfExtents);
            return Colliders(layerMask, queryTriggerInteraction).Any(c => c.Shape().Overlaps(box));
        }

        /// <summary>Enabled colliders on live objects, on a layer in the mask, triggers as asked.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (GameObject go in Engine.GameObjects)
            {
                if (!go.IsLive || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                {
                    if (c is Collider col && col.enabled && !col.destroyed && !(col.isTrigger && triggers == QueryTriggerInteraction.Ignore)) yield return col;
                }
            }
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                if (!c.Shape().Cast(origin, dir, radius, out float t, out Vector3 normal))
                {
                    continue;
                }
                if (t > maxDistance) continue;
                if (t < 0f)
                {
                    // Started inside: a ray misses, a sphere sweep reports the overlap.
                    if (radius <= 0f) continue;
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                hits.Add(new RaycastHit { point = origin + dir * t - normal * radius, normal = normal, distance = t, collider = c });
            }
            return hits;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds => Shape().Bounds();

        /// <summary>The collider's shape in world space.</summary>
        internal virtual Shape Shape() => UnityEngine.Shape.Box(transform.position, transform.rotation, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || destroyed || !gameObject.activeInHierarchy) return false;
            Vector3 dir = ray.direction.normalized;
            if (!Shape().Cast(ray.origin, dir, 0f, out float t, out Vector3 normal) || t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + dir * t, normal = normal, distance = t, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape Shape() => UnityEngine.Shape.Box(transform, center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape Shape()
        {
            Vector3 s = transform.lossyScale;
            var scales = new[] { Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z) };
            float along = scales[direction];
            float across = Mathf.Max(scales[(direction + 1) % 3], scales[(direction + 2) % 3]);
            float r = radius * across;
            float half = Mathf.Max(height * along / 2f, r);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis * (half - r);
            return UnityEngine.Shape.Capsule(c - w, c + w, r);
        }
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    /// <summary>An upright capsule moved by Move, which stops at the first solid collider in the way.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        internal override Shape Shape()
        {
            Vector3 c = transform.TransformPoint(center);
            float half = Mathf.Max(height / 2f - radius, 0f);
            return UnityEngine.Shape.Capsule(c - Vector3.up * half, c + Vector3.up * half, radius);
        }

        /// <summary>Moves by the motion, up to the first solid collider (not its own object's) that the
        /// capsule would touch; says which side touched.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            float length = motion.magnitude;
            // Unity's Move ignores motion shorter than minMoveDistance (0.001 by default); this
            // stub still moves for any motion from 1e-6 up.
            if (length < 1e-6f) return CollisionFlags.None;
            Vector3 dir = motion / length, c = transform.TransformPoint(center);
            float half = Mathf.Max(height / 2f - radius, 0f), travel = length;
            Vector3 normal = Vector3.zero;
            Transform own = transform.Root;
            // Blocking colliders are the enabled non-triggers on every layer but Ignore Raycast,
            // whereas Unity's controller follows the layer collision matrix, where Ignore Raycast
            // colliders still block.
            foreach (Collider col in Physics.Colliders(Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (col.transform.IsChildOf(own)) continue;
                foreach (Vector3 end in new[] { c - Vector3.up * half, c + Vector3.up * half })
                {
                    if (col.Shape().Cast(end, dir, radius, out float t, out Vector3 n) && t >= 0f && t < travel)
                    {
                        travel = t;
                        normal = n;
                    }
                }
            }
            // Unity keeps the capsule skinWidth away (0.08 m by default) and slides it along what
            // it touches; here the move stops 0.01 m short of the hit and the rest of the motion
            // is lost, e.g. 1 m toward a wall 0.5 m away moves 0.49 m and returns Sides.
            const float skin = 0.01f;
            transform.position += dir * Mathf.Max(0f, travel < length ? travel - skin : travel);
            if (travel >= length) return CollisionFlags.None;
            return normal.y > 0.7f ? CollisionFlags.Below : normal.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
        }
    }

    /// <summary>A mesh collider, taken as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// With no mesh this is a zero-size box at the transform, which CheckSphere and CheckBox
        /// can still touch, while a Unity MeshCollider without a mesh collides with nothing.
        /// </summary>
        internal override Shape Shape()
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            return UnityEngine.Shape.Box(transform, b.center, b.size);
        }
    }

    /// <summary>A collider's shape in world space: an oriented box, or a capsule (a sphere when both ends meet).</summary>
    internal struct Shape
    {
        private bool isBox;
        private Vector3 center;
        private Quaternion rotation;
        private Vector3 half;
        private Vector3 a;
        private Vector3 b;
        private float radius;

        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            return new Shape { isBox = true, center = center, rotation = rotation, half = halfExtents };
        }

        /// <summary>A box given in a transform's local space (centre and full size).</summary>
        internal static Shape Box(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 s = t.lossyScale;
            var half = new Vector3(Mathf.Abs(localSize.x * s.x), Mathf.Abs(localSize.y * s.y), Mathf.Abs(localSize.z * s.z)) / 2f;
            return Box(t.TransformPoint(localCenter), t.rotation, half);
        }

        internal static Shape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new Shape { a = a, b = b, radius = radius, rotation = Quaternion.identity };
        }

        /// <summary>Where a sphere of radius <paramref name="inflate"/> moving from origin along the unit
        /// direction first touches the shape: t is the distance, negative when it starts inside.</summary>
        internal bool Cast(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            return isBox ? CastBox(origin, dir, inflate, out t, out normal) : CastCapsule(origin, dir, radius + inflate, out t, out normal);
        }

        private bool CastBox(Vector3 origin, Vector3 dir, float inflate, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 o = inv * (origin - center), d = inv * dir;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int nearAxis = 0;
            for (int i = 0; i < 3; i++)
            {
                float h = Get(half, i) + inflate, oi = Get(o, i), di = Get(d, i);
                if (Mathf.Abs(di) < 1e-8f)
                {
                    if (Mathf.Abs(oi) > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    nearAxis = i;
                }
                far = Mathf.Min(far, t2);
                if (near > far || far < 0f) return false;
            }
            if (near < 0f)
            {
                t = -1f;
                return true;
            }
            t = near;
            var n = Vector3.zero;
            Set(ref n, nearAxis, Get(d, nearAxis) > 0f ? -1f : 1f);
            normal = rotation * n;
            return true;
        }

        private bool CastCapsule(Vector3 origin, Vector3 dir, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if ((ClosestOnSegment(origin) - origin).sqrMagnitude <= r * r)
            {
                t = -1f;
                return true;
            }
            bool found = false;
            t = float.PositiveInfinity;
            foreach (Vector3 end in new[] { a, b })
            {
                if (CastSphere(origin, dir, end, r, out float ts) && ts < t)
                {
                    t = ts;
                    normal = (origin + dir * ts - end).normalized;
                    found = true;
                }
            }
            Vector3 ab = b - a;
            float length = ab.magnitude;
            if (length > 1e-6f)
            {
                Vector3 axis = ab / length, m = origin - a;
                Vector3 dp = dir - axis * Vector3.Dot(dir, axis), mp = m - axis * Vector3.Dot(m, axis);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-10f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float s = Vector3.Dot(m + dir * tc, axis);
                    if (tc >= 0f && s >= 0f && s <= length && tc < t)
                    {
                        t = tc;
                        normal = (mp + dp * tc).normalized;
                        found = true;
                    }
                }
            }
            return found;
        }

        private static bool CastSphere(Vector3 origin, Vector3 dir, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir), q = Vector3.Dot(m, m) - r * r;
            float disc = b * b - q;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        /// <summary>The axis-aligned world box around the shape.</summary>
        internal Bounds Bounds()
        {
            if (!isBox)
            {
                var box = new Bounds(a, Vector3.one * (2f * radius));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * radius)));
                return box;
            }
            Vector3[] axes = Axes(rotation);
            var extents = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = axes[i] * Get(half, i);
                extents += new Vector3(Mathf.Abs(ax.x), Mathf.Abs(ax.y), Mathf.Abs(ax.z));
            }
            return new Bounds(center, extents * 2f);
        }

        /// <summary>Distance from a point to the shape (0 inside).</summary>
        internal float DistanceTo(Vector3 p)
        {
            if (isBox) return (ClosestOnBox(p) - p).magnitude;
            return Mathf.Max(0f, (ClosestOnSegment(p) - p).magnitude - radius);
        }

        /// <summary>Whether this shape and an oriented box overlap.</summary>
        internal bool Overlaps(Shape box)
        {
            if (isBox) return BoxesOverlap(this, box);
            // Closest points between the capsule's segment and the box, by alternating projection.
            Vector3 p = (a + b) / 2f;
            for (int i = 0; i < 32; i++)
            {
                p = ClosestOnSegment(box.ClosestOnBox(p));
            }
            return (box.ClosestOnBox(p) - p).magnitude <= radius + 1e-5f;
        }

        private static bool BoxesOverlap(Shape x, Shape y)
        {
            Vector3[] ax = Axes(x.rotation), ay = Axes(y.rotation);
            var tests = new List<Vector3>(ax.Concat(ay));
            foreach (Vector3 u in ax)
            {
                foreach (Vector3 v in ay) tests.Add(Vector3.Cross(u, v));
            }
            Vector3 between = y.center - x.center;
            foreach (Vector3 l in tests)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                float rx = 0f, ry = 0f;
                for (int i = 0; i < 3; i++)
                {
                    rx += Mathf.Abs(Vector3.Dot(ax[i], l)) * Get(x.half, i);
                    ry += Mathf.Abs(Vector3.Dot(ay[i], l)) * Get(y.half, i);
                }
                if (Mathf.Abs(Vector3.Dot(between, l)) > rx + ry) return false;
            }
            return true;
        }

        private static Vector3[] Axes(Quaternion q) => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };

        private Vector3 ClosestOnBox(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - center);
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return center + rotation * clamped;
        }

        private Vector3 ClosestOnSegment(Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        private static void Set(ref Vector3 v, int i, float value)
        {
            if (i == 0) v.x = value;
            else if (i == 1) v.y = value;
            else v.z = value;
        }
    }
}
