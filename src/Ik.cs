/*
 * Solves the chain in closed form: it places the middle joint on the triangle formed by both bone
 * lengths and the clamped target distance, turns the upper bone to put it there, then turns the
 * lower bone so the end points at the target, and finally blends by w.
 */
using UnityEngine;

namespace ItachiMod
{
    /// <summary>
    /// Two-bone IK: turns the upper and lower bone so the end reaches the target,
    /// bending toward the pole.
    /// </summary>
    public static class Ik
    {
        public static void TwoBone(
            Transform upper, Transform lower, Transform end,
            Vector3 target, Vector3 pole, float w)
        {
            if (w <= 0f || !upper || !lower || !end) return;

            Quaternion oa = upper.rotation, ob = lower.localRotation;
            Vector3 a = upper.position;
            float a1 = (lower.position - a).magnitude;
            float a2 = (end.position - lower.position).magnitude;

            Vector3 to = target - a;
            // Clamping keeps the triangle solvable, so a target out of reach gives a nearly
            // straight limb pointed at it.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(a1 - a2) + 0.03f, a1 + a2 - 0.004f);
            Vector3 dir = to.sqrMagnitude > 1e-8f ? to.normalized : Vector3.forward;

            // Law of cosines at the upper joint; with both bones and d equal to 1, cos is 0.5, a
            // 60 degree bend.
            float cos = Mathf.Clamp((a1 * a1 + d * d - a2 * a2) / (2f * a1 * d), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            Vector3 bent = Vector3.ProjectOnPlane(pole, dir);
            if (bent.sqrMagnitude < 1e-8f) bent = Vector3.ProjectOnPlane(Vector3.down, dir);
            bent.Normalize();
            Vector3 newLowerPos = a + dir * (a1 * cos) + bent * (a1 * sin);

            upper.rotation = Quaternion.FromToRotation(lower.position - a, newLowerPos - a) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + dir * d - lower.position) * lower.rotation;

            if (w < 1f)
            {
                Quaternion ra = upper.rotation, rb = lower.localRotation;
                upper.rotation = Quaternion.Slerp(oa, ra, w);
                lower.localRotation = Quaternion.Slerp(ob, rb, w);
            }
        }
    }
}
