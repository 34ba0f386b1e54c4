// Stand-in for UnityEngine's colliders, Rigidbody and joints (engine not available here): real shape maths for
// sphere / capsule / box colliders in world space (queries only, no simulation); Rigidbody and joints are plain data.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        internal Collider m_Collider;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> live = new List<Collider>();
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        void Awake() { if (!live.Contains(this)) live.Add(this); }
        void OnDestroy() { live.Remove(this); }

        internal bool Active => this && m_Enabled && gameObject.activeInHierarchy;

        // World-space closest point on (or inside) the shape; a point inside comes back unchanged.
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = ray.direction.normalized;
            if (d == Vector3.zero || !RayCast(ray.origin, d, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + d * t, normal = n, distance = t, m_Collider = this };
            return true;
        }

        // Entry distance along a unit direction; an origin inside the shape does not hit (like Unity).
        internal virtual bool RayCast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }

        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // Smallest distance between the segment a-b and the shape. Distance to a convex shape is convex along
        // a line, so a ternary search finds the minimum; returns the segment parameter in s.
        internal float SegmentDistance(Vector3 a, Vector3 b, out float s)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (DistanceTo(Vector3.LerpUnclamped(a, b, m1)) <= DistanceTo(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            s = (lo + hi) * 0.5f;
            float best = DistanceTo(Vector3.LerpUnclamped(a, b, s)), d0 = DistanceTo(a), d1 = DistanceTo(b);
            if (d0 <= best) { best = d0; s = 0f; }
            if (d1 < best) { best = d1; s = 1f; }
            return best;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

        internal static Vector3 SphereClosest(Vector3 c, float r, Vector3 p)
        {
            Vector3 v = p - c;
            return v.sqrMagnitude <= r * r ? p : c + v.normalized * r;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return true;
        }

        internal static Vector3 SegmentClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * MaxAbs(transform.lossyScale);
        public override Vector3 ClosestPoint(Vector3 p) => SphereClosest(WorldCenter, WorldRadius, p);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override bool RayCast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 c = WorldCenter;
            bool hit = RaySphere(o, d, c, WorldRadius, out t);
            n = hit ? (o + d * t - c).normalized : Vector3.zero;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // World segment end points and radius (radius scales with the larger of the two cross axes).
        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float cross = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                        : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            r = radius * cross;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), u = (transform.rotation * axis).normalized;
            a = c - u * half; b = c + u * half;
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return SphereClosest(SegmentClosest(a, b, p), r, p);
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var bd = new Bounds(a, Vector3.one * (2f * r));
                bd.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return bd;
            }
        }

        internal override bool RayCast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            n = Vector3.zero; t = float.MaxValue;
            if ((SegmentClosest(a, b, o) - o).sqrMagnitude <= r * r) return false;
            if (RaySphere(o, d, a, r, out float ta)) t = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            Vector3 ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(m + d * tc, u);
                    if (tc >= 0f && s >= 0f && s <= len && tc < t) t = tc;
                }
            }
            if (t == float.MaxValue) { t = 0f; return false; }
            Vector3 p = o + d * t;
            n = (p - SegmentClosest(a, b, p)).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 WorldHalf
        {
            get { Vector3 s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f; }
        }

        public override Vector3 ClosestPoint(Vector3 p) => BoxClosest(WorldCenter, transform.rotation, WorldHalf, p);
        public override Bounds bounds => BoxBounds(WorldCenter, transform.rotation, WorldHalf);

        internal override bool RayCast(Vector3 o, Vector3 d, out float t, out Vector3 n) =>
            RayBox(o, d, WorldCenter, transform.rotation, WorldHalf, out t, out n);

        internal static Vector3 BoxClosest(Vector3 c, Quaternion q, Vector3 h, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(q) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            Vector3 w = c + q * l;
            return (w - p).sqrMagnitude < 1e-12f ? p : w;
        }

        internal static Bounds BoxBounds(Vector3 c, Quaternion q, Vector3 h)
        {
            Vector3 x = q * new Vector3(h.x, 0f, 0f), y = q * new Vector3(0f, h.y, 0f), z = q * new Vector3(0f, 0f, h.z);
            Vector3 e = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                                    Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, e * 2f);
        }

        // Slab test in the box's local frame; the origin inside the box does not hit.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion q, Vector3 h, out float t, out Vector3 n)
        {
            Quaternion inv = Quaternion.Inverse(q);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.MinValue, tmax = float.MaxValue; int axis = -1; float sign = 0f;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], hi = h[i];
                if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            t = tmin; n = q * ln;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        // Queries see the mesh through its bounding box (oriented with the transform); a non-convex mesh gives no
        // closest point (the position comes back unchanged, as the engine does).
        bool Box(out Vector3 c, out Vector3 h)
        {
            c = h = Vector3.zero;
            if (!sharedMesh) return false;
            Bounds mb = sharedMesh.bounds; Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(mb.center);
            h = Vector3.Scale(mb.extents, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return true;
        }
        /// <summary>
        /// A convex mesh gives the closest point on its oriented bounding box here, unlike Unity,
        /// which uses the mesh's convex hull, so points near the box corners come out too far from
        /// the real surface.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 p) => convex && Box(out var c, out var h) ? BoxCollider.BoxClosest(c, transform.rotation, h, p) : p;
        public override Bounds bounds => Box(out var c, out var h) ? BoxCollider.BoxBounds(c, transform.rotation, h) : new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// A ray that crosses the bounding box hits even where it misses every triangle, and the
        /// normal is a box face normal, unlike Unity, which tests the mesh's triangles (or its
        /// convex hull).
        /// </summary>
        internal override bool RayCast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            return Box(out var c, out var h) && BoxCollider.RayBox(o, d, c, transform.rotation, h, out t, out n);
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// velocity is only stored here: nothing moves the body or applies mass, drag or gravity,
        /// unlike Unity, whose physics step integrates a non-kinematic body's velocity.
        /// </summary>
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        /// <summary>
        /// Setting connectedBody links nothing in this stub, unlike a Unity joint, whose constraint
        /// the physics step enforces between the two bodies.
        /// </summary>
        public Rigidbody connectedBody { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
    }
}
