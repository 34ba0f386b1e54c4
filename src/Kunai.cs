using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    public static class Kunai
    {
        public static float Scale = 0.52f, GripAlong = -0.07f, GripIn = 0.02f, PalmIn = 0.35f;
        // the throwing pose: held like a throwing knife — along the wrist,
        // not a handle the fist wraps around
        public static float ThrustFwd = 0.03f, ThrustBack = 0.06f; // beyond / behind the fist
        public static float ToTarget = 0.65f; // how much the pose leans at the cut

        // Mesh only; the hand pose waits until Tick,
        // otherwise the floating mesh sits at the origin.
        public static void Attach(CharVisual v)
        {
            // Repeat calls do nothing once a kunai is bound.
            if (v.KunaiObj) return;
            // reuse one already present under the presentation
            var existing = v.Presentation ? v.Presentation.Find("Itachi kunai") : null;
            if (existing)
            {
                v.KunaiObj = existing.gameObject;
                return;
            }
            var mesh = ItachiFx.KunaiMesh(out var mat);
            var g = new GameObject("Itachi kunai");
            g.transform.SetParent(v.Presentation, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            g.transform.localScale = Vector3.one * Scale;
            // Stays hidden until Tick shows it, so it never appears at the origin.
            g.SetActive(false);
            v.KunaiObj = g;
        }

        // shown while the kunai timer runs, posed in the right hand
        public static void Tick(CharVisual v)
        {
            if (!v.KunaiObj) return;
            // KunaiUntil is an absolute Time.time deadline.
            var show = Time.time < v.KunaiUntil;
            if (v.KunaiObj.activeSelf != show) v.KunaiObj.SetActive(show);
            if (!show) return;
            Pose(v.Bone("r hand"), v.Bone("r finger1"), v.Bone("r finger4"), v.KunaiObj.transform);
        }

        // finger pip frame (pinch 1->4): convexity points at the back of the
        // fist, tangent runs along the fingers
        public static void Pose(Transform hand, Transform k1, Transform k4, Transform kunai)
        {
            if (!hand || !k1 || !k4) return;
            // Midpoint between index and little finger is where the kunai is pinched.
            var pinch = (k1.position + k4.position) * 0.5f;
            var along = (k1.position - k4.position).normalized;
            var back = (pinch - hand.position).normalized;
            // the grip comes in from the side of the fist, not through
            // its middle, so the handle reads as held rather than buried
            var pos = Vector3.Lerp(pinch, hand.position, PalmIn);
            // Blade forward runs along the knuckles, with its up side toward the back of the fist.
            kunai.SetPositionAndRotation(pos + along * GripAlong + back * GripIn, Quaternion.LookRotation(along, back));
        }

        // Throwing pose: the kunai aligns with the forearm, so it runs along
        // the wrist like a thrown knife. When a target stands ahead the
        // direction leans a little toward it. Otherwise it stays forward.
        public static void PoseThrust(Transform fore, Transform hand, Transform k1, Transform k4,
            Transform kunai, Vector3 target, bool hasTarget)
        {
            if (!fore || !hand || !k1 || !k4) return;
            var pinch = (k1.position + k4.position) * 0.5f;
            // grip along the knuckles keeps the blade laid on the palm
            var grip = (k1.position - k4.position).normalized;
            var along = (hand.position - fore.position).normalized;
            var dir = along;
            if (hasTarget)
            {
                var toTarget = target - pinch;
                // Targets closer than 0.1 m are ignored. So are targets more than about 101° off
                // the forearm (dot −0.2), and then the blade stays along the wrist.
                if (toTarget.sqrMagnitude > 0.01f && Vector3.Dot(toTarget.normalized, along) > -0.2f)
                    dir = Vector3.Slerp(along, toTarget.normalized, ToTarget);
            }
            // up comes off the grip across the aim, so the blade keeps
            // the hand's roll; nothing near-parallel to the aim may seed it
            var up = Vector3.ProjectOnPlane(grip, dir);
            // When the grip lies along the aim its projection vanishes, and world up is used
            // instead.
            if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(Vector3.up, dir);
            up.Normalize();
            // the grip comes in from the side of the fist, not through
            // its middle, so the handle reads as held rather than buried
            var pos = Vector3.Lerp(pinch, hand.position, PalmIn);
            // Net offset along the aim is 0.03 − 0.06 = −0.03, so the kunai sits 0.03 back toward
            // the fist.
            kunai.SetPositionAndRotation(pos + dir * ThrustFwd - dir * ThrustBack, Quaternion.LookRotation(dir, up));
        }
    }
}
