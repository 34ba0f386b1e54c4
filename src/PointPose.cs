/*
 * Bends the right arm to point along the body's aim, clamped around the facing, and blends it in
 * and out with a smoothstep weight. Raise starts or restarts the pose and counts each call in
 * Raised. LateUpdate resolves the bones once, builds a pointing direction, then rotates the upper
 * arm, forearm and hand in that order. Execution order 1140 runs it before FingerPose's 1150, so a
 * finger pose is applied to a hand that is already placed.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ItachiMod
{
    /// <summary>
    ///  Raises the right arm to point along the aim for a short while.
    /// </summary>
    [DefaultExecutionOrder(1140)]
    public sealed class PointPose : MonoBehaviour
    {
        /// <summary>
        /// Lower is the number of degrees added downward to the aim's pitch, MaxYaw the largest
        /// turn allowed away from the facing; FadeIn and FadeOut are in seconds.
        /// </summary>
        public static float Lower = 26f;
        public static float MaxYaw = 45f;
        public static float UpperDown = 0.62f;
        public static float UpperOut = 0.22f;
        public static float ForeDown = -0.04f;
        public static float FadeIn = 0.2f;
        public static float FadeOut = 0.35f;

        CharVisual v;
        CharacterBody body;
        float t0, until;
        Transform upperArm, forearm, hand, finger1;

        public static void Raise(CharVisual v, CharacterBody b, float seconds)
        {
            if (!v) return;
            var c = v.GetComponent<PointPose>() ?? v.gameObject.AddComponent<PointPose>();
            c.v = v;
            c.body = b;
            c.t0 = Time.time;
            c.until = Time.time + seconds;
            c.enabled = true;
            Raised++;
        }

        public static int Raised;

        /// <summary>
        /// For example, S(0.25) = 0.15625 and S(0.5) = 0.5.
        /// </summary>
        static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); } // smoothstep

        void LateUpdate()
        {
            if (!v) { enabled = false; return; }
            float hold = Time.time - t0, left = until - Time.time;
            if (left <= -FadeOut) { enabled = false; return; }
            float weight = S(hold / FadeIn) * S((left + FadeOut) / FadeOut);
            if (weight <= 0f) return;

            if (!upperArm)
            {
                upperArm = v.Bone("r upperarm");
                forearm = v.Bone("r forearm");
                hand = v.Bone("r hand");
                finger1 = v.Bone("r finger1");
            }
            // Without the three main bones the pose cannot be built, so the component turns itself
            // off.
            if (!upperArm || !forearm || !hand) { enabled = false; return; }

            // The pointing direction: the aim flattened and its yaw clamped around the facing,
            // pitched by the aim's elevation plus Lower.
            var fwd = v.transform.forward; fwd.y = 0f;
            var facing = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, facing);
            var aim = body && body.inputBank ? body.inputBank.aimDirection : facing;
            var flat = aim; flat.y = 0f;
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : facing;
            float yaw = Mathf.Clamp(Vector3.SignedAngle(facing, flat, Vector3.up), -MaxYaw, MaxYaw);
            // A positive angle about the side axis pitches the arm down.
            float elev = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg, -30f, 35f) + Lower;
            // A level aim gives 0 + 26 = 26 degrees down; aim.y of 0.5 gives -30 + 26 = -4,
            // slightly up; aiming straight down clamps to 35 + 26 = 61.
            var pd = Quaternion.AngleAxis(yaw, Vector3.up) * (Quaternion.AngleAxis(elev, side) * facing);
            // side is the facing's right, so the upper arm is aimed lower and outward. ForeDown is
            // negative, so the forearm tilts slightly up.
            var dirU = (pd + Vector3.down * UpperDown + side * UpperOut).normalized;
            var dirF = (pd + Vector3.down * ForeDown).normalized;

            // Each bone gets a world rotation that carries its current segment onto the target.
            // The upper arm goes first, so the forearm segment is measured after it has moved.
            var q = Quaternion.FromToRotation(forearm.position - upperArm.position, dirU) * upperArm.rotation;
            upperArm.rotation = Quaternion.Slerp(upperArm.rotation, q, weight);
            q = Quaternion.FromToRotation(hand.position - forearm.position, dirF) * forearm.rotation;
            forearm.rotation = Quaternion.Slerp(forearm.rotation, q, weight);
            if (finger1)
            {
                q = Quaternion.FromToRotation(finger1.position - hand.position, (dirF + Vector3.down * 0.06f).normalized) * hand.rotation;
                // The hand follows at 80% of the weight, aiming the finger1 segment a little below
                // the forearm direction.
                hand.rotation = Quaternion.Slerp(hand.rotation, q, weight * 0.8f);
            }
        }
    }
}
