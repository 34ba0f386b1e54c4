using System;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>raises the kicking foot toward the target's height with leg IK.</summary>
    public sealed class KickAim
    {
        /// <summary>
        /// MinUp and MaxUp bound the toe height above feetY. InFrac is the fraction of hitT at
        /// which the raise begins.
        /// </summary>
        public static float MinUp = 0.5f, MaxUp = 1.5f, InFrac = 0.45f;
        public static float Hold = 0.07f, Out = 0.16f;
        public static float NoAimUp = 1.05f;
        // how much of the way to the target's height the toe reaches (1 = the whole
        // way; lower keeps more of the animated line)
        public static float HeightMix = 0.85f;
        // keeps the foot at a fixed sideways offset from the hip
        public static float Side = 0.05f, SideMix = 1f;

        public float hitT = 0.25f;
        public float scale = 1f;

        public Transform thigh, calf, foot, toe;
        public float feetY;
        public StrikeAim aim;
        public Vector3 ToePoint;
        public bool Posed;

        public static KickAim Make(Func<string, Transform> find, string side)
        {
            var a = new KickAim
            {
                thigh = find(side + " thigh"), calf = find(side + " calf"),
                foot = find(side + " foot"), toe = find(side + " toe0")
            };
            // The toe is optional; the foot's position stands in for it.
            return a.thigh && a.calf && a.foot ? a : null;
        }

        public void Apply(Quaternion charRot, float age, float legWeight)
        {
            Posed = false;
            if (!thigh) return;

            // ToePoint is set before the early returns, so callers get the animated toe even when
            // nothing is aimed.
            Vector3 toe0 = toe ? toe.position : foot.position;
            ToePoint = toe0;
            Posed = true;

            // only once the leg is mostly blended in
            if (legWeight < 0.5f || (!aim.has && NoAimUp <= 0f)) return;

            // With the defaults the raise starts at 0.1125 s, peaks at hitT, holds Hold × scale,
            // then fades over Out × scale. It only starts to count once the leg weight passes 0.5.
            float raiseFrom = hitT * InFrac;
            float keyW = age < hitT
                ? Mathf.Clamp01((age - raiseFrom) / Mathf.Max(0.001f, hitT - raiseFrom))
                : 1f - Mathf.Clamp01((age - hitT - Hold * scale) / Mathf.Max(0.001f, Out * scale));
            keyW = keyW * keyW * (3f - 2f * keyW) * Mathf.Clamp01((legWeight - 0.5f) * 2f);
            if (keyW <= 0f) return;

            // For example, feetY 0 and a surface at 2.3 give 1.5.
            float ry = aim.has
                ? Mathf.Clamp(aim.Surface(toe0).y, feetY + MinUp, feetY + MaxUp)
                : feetY + NoAimUp;
            Vector3 want = toe0;
            want.y = Mathf.Lerp(toe0.y, ry, HeightMix);

            Vector3 fwd = charRot * Vector3.forward, rt = charRot * Vector3.right;
            Vector3 hip = thigh.position;
            // The toe's current sideways offset from the hip is pulled toward Side.
            float dSide = Vector3.Dot(toe0 - hip, rt);
            want += rt * ((Side - dSide) * SideMix);

            // The solve moves the foot, so it gets the toe's offset. The knee pole points forward
            // and up.
            Ik.TwoBone(thigh, calf, foot, foot.position + (want - toe0), fwd + Vector3.up * 0.6f, keyW);
            // Read again, since the solve moved the toe.
            ToePoint = toe ? toe.position : foot.position;
        }
    }
}
