// Stand-in for RoR2's layers, target search and teleport helper (game not available here).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Layer numbers are fixed here, while the game's LayerIndex looks each layer up by name from
    /// the project's layer settings and defines many more layers.
    /// </summary>
    public struct LayerIndex
    {
        public readonly int intVal;
        public int mask => intVal >= 0 ? 1 << intVal : 0;
        LayerIndex(int layer) { intVal = layer; }

        public static readonly LayerIndex playerBody = new LayerIndex(8);
        public static readonly LayerIndex enemyBody = new LayerIndex(9);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);
    }

    // Searches the live bullseye hurt boxes by team, distance, cone and line of sight against the world layer.
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public SortMode sortMode = SortMode.Distance;

        struct Candidate { public HurtBox hurtBox; public float distanceSqr; public float dot; }
        List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            candidates = new List<Candidate>();
            bool useAngle = searchDirection != Vector3.zero && maxAngleFilter < 180f;
            Vector3 dir = searchDirection.normalized;
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float minSqr = minDistanceFilter * minDistanceFilter, maxSqr = maxDistanceFilter * maxDistanceFilter;
            foreach (HurtBox h in HurtBox.enabledList)
            {
                if (!h || !h.isBullseye || !teamMaskFilter.HasTeam(h.teamIndex)) continue;
                Vector3 to = h.transform.position - searchOrigin;
                float d2 = to.sqrMagnitude;
                if (d2 < minSqr || d2 > maxSqr) continue;
                float dot = d2 > 0f && searchDirection != Vector3.zero ? Vector3.Dot(dir, to / Mathf.Sqrt(d2)) : 1f;
                if (useAngle && dot < minDot) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, h.transform.position, LayerIndex.world.mask, queryTriggerInteraction)) continue;
                candidates.Add(new Candidate { hurtBox = h, distanceSqr = d2, dot = dot });
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr)); break;
                case SortMode.Angle: candidates.Sort((a, b) => b.dot.CompareTo(a.dot)); break;
                case SortMode.DistanceAndAngle:
                    // Distance weighted by how far off the search direction the target lies.
                    candidates.Sort((a, b) => (Mathf.Sqrt(a.distanceSqr) * (2f - a.dot)).CompareTo(Mathf.Sqrt(b.distanceSqr) * (2f - b.dot)));
                    break;
            }
            if (filterByDistinctEntity)
            {
                var seen = new HashSet<HealthComponent>();
                candidates.RemoveAll(c => c.hurtBox.healthComponent && !seen.Add(c.hurtBox.healthComponent));
            }
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(c => c.hurtBox.healthComponent ? c.hurtBox.healthComponent.gameObject == gameObject : c.hurtBox.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }

    public static class TeleportHelper
    {
        // Moves the object itself to newPosition, through its character motor when it has one.
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            CharacterMotor motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) motor.Motor.SetPosition(newPosition);
            else gameObject.transform.position = newPosition;
        }
    }
}
