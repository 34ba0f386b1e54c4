// Stand-in for UnityEngine.Physics (engine not available here): scene queries computed for real over the live,
// enabled sphere / capsule / box (and mesh, through its bounds) colliders on active objects. No simulation.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        /// <summary>
        /// A plain internal field here, settable only inside this assembly, unlike Unity, where
        /// queriesHitTriggers is a public static property. Candidates reads it only when a query
        /// passes UseGlobal.
        /// </summary>
        internal static bool queriesHitTriggers = true;
        // Pairs told to ignore each other; kept only (nothing is simulated).
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        // Live colliders passing the layer mask and trigger rule whose bounds touch the query box.
        static List<Collider> Candidates(int mask, QueryTriggerInteraction q, Bounds area)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            Collider.live.RemoveAll(c => !c);
            foreach (var c in Collider.live.ToArray())
                if (c.Active && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger) && Touch(c.bounds, area))
                    list.Add(c);
            return list;
        }

        static bool Touch(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;

        static Bounds SegmentArea(Vector3 a, Vector3 b, float r)
        {
            var bd = new Bounds(a, Vector3.one * (2f * r + 1e-3f));
            bd.Encapsulate(new Bounds(b, Vector3.one * (2f * r + 1e-3f)));
            return bd;
        }

        // All hits of a ray (unit direction) up to maxDistance, unsorted.
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            // The candidate box stops 1e6 along the ray, so a collider farther than a million
            // units is never found, even with an infinite maxDistance. Unity has no such cut-off.
            float reach = float.IsInfinity(maxDistance) || maxDistance > 1e6f ? 1e6f : maxDistance;
            foreach (var c in Candidates(mask, q, SegmentArea(origin, origin + d * reach, 0f)))
                if (c.RayCast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, m_Collider = c });
            return hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (var h in hits) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Swept sphere: the first contact along the path; a collider already touching at the start is a hit at
        // distance 0 with point zero and normal against the direction (as the engine reports it).
        static List<RaycastHit> SphereHits(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            // Sphere casts stop sooner, at 1e5, and colliders beyond that are skipped, unlike
            // Unity, which sweeps the whole maxDistance.
            float reach = float.IsInfinity(maxDistance) || maxDistance > 1e5f ? 1e5f : maxDistance;
            Vector3 end = origin + d * reach;
            foreach (var c in Candidates(mask, q, SegmentArea(origin, end, radius)))
            {
                if (c.DistanceTo(origin) <= radius)
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, m_Collider = c });
                    continue;
                }
                if (c.SegmentDistance(origin, end, out float s) > radius) continue;
                // The contact distance comes from 50 halvings of the segment fraction between 0
                // and s, so the reported distance and point are numeric estimates along the path
                // rather than an exact time of impact as in Unity.
                float lo = 0f, hi = s;
                for (int i = 0; i < 50; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (c.DistanceTo(Vector3.LerpUnclamped(origin, end, mid)) <= radius) hi = mid; else lo = mid;
                }
                Vector3 at = Vector3.LerpUnclamped(origin, end, hi), p = c.ClosestPoint(at);
                Vector3 n = at - p;
                hits.Add(new RaycastHit { point = p, normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d, distance = hi * reach, m_Collider = c });
            }
            return hits;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static List<Collider> CapsuleOverlaps(Vector3 a, Vector3 b, float radius, int mask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(mask, q, SegmentArea(a, b, radius)))
                if (c.SegmentDistance(a, b, out _) <= radius) found.Add(c);
            return found;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleOverlaps(position, position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleOverlaps(start, end, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CapsuleOverlaps(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CapsuleOverlaps(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion q = orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f ? Quaternion.identity : orientation;
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction, BoxCollider.BoxBounds(center, q, halfExtents)))
                if (BoxTouches(c, center, q, halfExtents)) found.Add(c);
            return Fill(found, results);
        }

        static bool BoxTouches(Collider c, Vector3 center, Quaternion q, Vector3 h)
        {
            switch (c)
            {
                case SphereCollider s:
                    Vector3 sc = s.WorldCenter;
                    return (BoxCollider.BoxClosest(center, q, h, sc) - sc).magnitude <= s.WorldRadius;
                case CapsuleCollider cap:
                {
                    cap.World(out Vector3 a, out Vector3 b, out float r);
                    // Distance from the capsule's segment to the box, by ternary search (convex along the segment).
                    float lo = 0f, hi = 1f;
                    System.Func<float, float> dist = t => { Vector3 p = Vector3.LerpUnclamped(a, b, t); return (BoxCollider.BoxClosest(center, q, h, p) - p).magnitude; };
                    // Capsule against box is settled by a 60-step ternary search plus the two
                    // segment ends, an approximation rather than an exact shape test as in Unity.
                    for (int i = 0; i < 60; i++)
                    {
                        float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                        if (dist(m1) <= dist(m2)) hi = m2; else lo = m1;
                    }
                    return Mathf.Min(dist((lo + hi) * 0.5f), Mathf.Min(dist(0f), dist(1f))) <= r;
                }
                case BoxCollider bx:
                    return BoxesOverlap(center, q, h, bx.WorldCenter, bx.transform.rotation, bx.WorldHalf);
                default:
                {
                    Bounds bd = c.bounds;
                    return BoxesOverlap(center, q, h, bd.center, Quaternion.identity, bd.extents);
                }
            }
        }

        // Separating-axis test between two oriented boxes (3 + 3 face axes, 9 edge cross products).
        static bool BoxesOverlap(Vector3 ca, Quaternion qa, Vector3 ha, Vector3 cb, Quaternion qb, Vector3 hb)
        {
            Vector3[] A = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            Vector3[] B = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            Vector3 t = cb - ca;
            var axes = new List<Vector3>(A); axes.AddRange(B);
            foreach (var a in A) foreach (var b in B) { Vector3 x = Vector3.Cross(a, b); if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized); }
            foreach (var L in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += ha[i] * Mathf.Abs(Vector3.Dot(A[i], L)); rb += hb[i] * Mathf.Abs(Vector3.Dot(B[i], L)); }
                if (Mathf.Abs(Vector3.Dot(t, L)) > ra + rb) return false;
            }
            return true;
        }
    }
}
