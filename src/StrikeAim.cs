/*
 * Captures a locked target as one primary collider plus, for multi-hurtbox targets, every collider
 * in its hurtbox group, so later strikes can ask for its centre, size and nearest surface point.
 * Each query falls back to the stored lock point and fixed sizes once the primary collider is
 * destroyed, disabled or inactive.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>A lockon target's surface, captured once on the frame of the act.</summary>
    public struct StrikeAim
    {
        public Collider col;
        public Collider[] all;
        public HealthComponent hc;
        public Vector3 point;
        public bool has;

        /// <summary>
        /// Shared scratch buffer, so overlaps beyond 48 colliders are not seen.
        /// </summary>
        static readonly Collider[] buf = new Collider[48];

        public static StrikeAim Find(Vector3 target, bool hasLock, HurtBox known)
        {
            var aim = new StrikeAim { point = target, has = hasLock };
            if (!hasLock) return aim;

            var hb = known;
            if (!hb || !hb.collider)   // no known hurtbox: pick the live one nearest the lock
            {
                // Searches 0.9 units around the lock and keeps the hurtbox with a living health
                // component whose collider bounds centre is closest.
                int n = Physics.OverlapSphereNonAlloc(
                    target, 0.9f, buf, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                float best = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    var x = buf[i].GetComponent<HurtBox>();
                    if (!x || !x.healthComponent || !x.healthComponent.alive) continue;
                    float d = (buf[i].bounds.center - target).sqrMagnitude;
                    if (d < best) { best = d; hb = x; }
                }
            }
            if (!hb || !hb.collider) return aim;

            aim.col = hb.collider;
            aim.hc = hb.healthComponent;
            var group = hb.hurtBoxGroup;
            // The extra list is filled only for groups with more than one hurtbox; otherwise all
            // stays null and queries use col alone.
            if (group && group.hurtBoxes != null && group.hurtBoxes.Length > 1)
            {
                var list = new List<Collider>();
                foreach (var h in group.hurtBoxes) if (h && h.collider) list.Add(h.collider);
                aim.all = list.ToArray();
            }
            return aim;
        }

        public bool Live => col && col.enabled && col.gameObject.activeInHierarchy;

        Bounds Box
        {
            get
            {
                var b = col.bounds;
                if (all != null) foreach (var c in all) if (c && c.enabled) b.Encapsulate(c.bounds);
                return b;
            }
        }
        public Vector3 Centre => Live ? Box.center : point;
        /// <summary>
        /// Uses the larger horizontal half-extent, held between 0.3 and 2.4.
        /// </summary>
        public float Radius => Live
            ? Mathf.Clamp(Mathf.Max(Box.extents.x, Box.extents.z), 0.3f, 2.4f) : 0.45f;
        public float Bottom => Live ? Box.min.y : point.y - 0.6f;
        public float Top => Live ? Box.max.y : point.y + 0.6f;

        /// <summary>nearest live point on the enemy's surface from an external reference
        /// </summary>
        public Vector3 Surface(Vector3 from)
        {
            // A dead target answers with the point captured at lock time.
            if (!Live) return point;
            Vector3 best = Near(col, from);
            if (all == null) return best;
            float bd = (best - from).sqrMagnitude;
            foreach (var c in all)
            {
                if (!c || !c.enabled || c == col) continue;
                Vector3 p = Near(c, from);
                float d = (p - from).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }
        static Vector3 Near(Collider c, Vector3 from)
        {
            var mc = c as MeshCollider;
            // Non-convex mesh colliders use the closest point on their bounding box, since
            // Collider.ClosestPoint supports only convex mesh colliders.
            return mc && !mc.convex ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
        }
    }
}
