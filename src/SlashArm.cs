using System;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>Procedural right-arm slash: poses the arm with IK on top of the
    /// animation toward the aim, turns the hand so the blade lines up with the
    /// swing, and trails a ribbon along the blade's arc.</summary>
    public sealed class SlashArm
    {
        /// <summary>
        /// Wind and Follow are swing angles in degrees. The R values are reach as fractions of arm
        /// length.
        /// </summary>
        public static float Wind = 80f, Follow = 85f;
        public static float RWind = 0.66f, RHit = 0.98f, RFollow = 0.92f;
        public static float WindFwd = 0.15f;
        /// <summary>
        /// Wind-up lasts hitT × WindAt: with the defaults, 0.17 × 0.34 ≈ 0.058 s.
        /// </summary>
        public static float WindAt = 0.34f, EaseIn = 1.5f, FollowTime = 0.12f;
        // the blade trails the hand by up to this many degrees
        public static float BladeLag = 16f, BladeLen = 0.4f, BladeBase = 0.04f;
        // tilt of the swing plane, degrees
        public static float Cone = 32f;
        // elbow pole: out, down and forward
        public static float PoleOut = 0.55f, PoleDown = 0.8f, PoleFwd = 0.15f;
        // yaw and pitch limits from forward
        public static float MaxYaw = 55f, MaxPitch = 58f, MaxPitchUp = 32f;
        public static float BlendIn = 0.05f, OutTime = 0.16f;
        public static float DefaultReach = 0.95f;
        public static float RibbonLife = 0.1f, RibbonFrom = 6f;

        /// <summary>
        /// Degrees the swing plane is rolled about the aim direction.
        /// </summary>
        public float roll = -35f;
        public float hitT = 0.17f;
        public float followT = 0.12f;
        public float holdUntil = 0.30f;
        public float scale = 1f;
        // scales the wind-up angle
        public float windMul = 1f;
        // trail a ribbon along the blade's path
        public bool ribbon = true;
        /// <summary>
        /// NaN means no previous posed frame, so the next ribbon starts fresh.
        /// </summary>
        float lastTheta = float.NaN;
        public float ribbonWidth = 1f;

        public Transform upper, fore, hand, k1, k4;
        public StrikeAim aim;
        public Vector3 HandPoint, BladeTip;
        public bool Posed;

        float armLen;
        BladeRibbon rib;

        public static SlashArm Make(Func<string, Transform> find)
        {
            var a = new SlashArm
            {
                upper = find("r upperarm"), fore = find("r forearm"),
                hand = find("r hand"), k1 = find("r finger1"), k4 = find("r finger4")
            };
            // The fingers are optional; without them the blade twist is skipped.
            return a.upper && a.fore && a.hand ? a : null;
        }

        float WindUpEnd => hitT * WindAt;

        /// <summary>swing angle in degrees: negative while winding up, 0 at the hit,
        /// positive in the follow-through</summary>
        public float Theta(float age)
        {
            // Wind-up starts at 82% of the angle and eases to the full angle: −65.6° rising to
            // −80° with the defaults.
            float wind = Wind * windMul, tw = WindUpEnd;
            if (age < tw)
            {
                float t = Mathf.Clamp01(age / Mathf.Max(0.001f, tw));
                return -wind * (0.82f + 0.18f * t * t * (3f - 2f * t));
            }
            if (age < hitT)
            {
                float f = (age - tw) / Mathf.Max(0.001f, hitT - tw);
                float k = 1f - Mathf.Pow(f, EaseIn);
                return -wind * k;
            }
            // follow-through
            float peak = wind * EaseIn / Mathf.Max(0.001f, hitT - tw);
            float g = Mathf.Clamp01((age - hitT) / Mathf.Max(0.001f, followT));
            float decel = Mathf.Max(1f, peak * followT / Follow);
            return Follow * (1f - Mathf.Pow(1f - g, decel));
        }

        public float Weight(float age)
        {
            // Fades in over the shorter of BlendIn × scale and the wind-up, holds, then fades out
            // after holdUntil. With the defaults it is fully out at 0.46 s. The result is
            // smoothstepped.
            float w = Mathf.Clamp01(age / Mathf.Max(0.001f, Mathf.Min(BlendIn * scale, WindUpEnd)));
            if (age > holdUntil)
                w *= 1f - Mathf.Clamp01((age - holdUntil) / Mathf.Max(0.001f, OutTime * scale));
            return w * w * (3f - 2f * w);
        }

        public void Apply(Quaternion charRot, float age)
        {
            Posed = false;
            float w = Weight(age);
            if (w <= 0f || !upper) { lastTheta = float.NaN; return; }
            // Arm length is measured once, on the first posed frame, and never remeasured.
            if (armLen <= 0f)
                armLen = (fore.position - upper.position).magnitude + (hand.position - fore.position).magnitude;

            Vector3 fwd = charRot * Vector3.forward, rt = charRot * Vector3.right;
            Vector3 shoulder = upper.position;

            // to where the target is
            Vector3 raw = (aim.has ? aim.Surface(shoulder) : shoulder + fwd * DefaultReach) - shoulder;
            // 0.0025 is 5 cm squared. A closer target is replaced by a short forward vector so the
            // angles below stay defined.
            if (raw.sqrMagnitude < 0.0025f) raw = fwd * 0.05f;
            float rd = raw.magnitude;
            // resolve into yaw and pitch from forward
            Vector3 fl = Vector3.ProjectOnPlane(raw, Vector3.up);
            float yaw = fl.sqrMagnitude > 1e-6f ? Vector3.SignedAngle(fwd, fl, Vector3.up) : 0f;
            float pit = Mathf.Atan2(raw.y, Mathf.Max(0.001f, fl.magnitude)) * Mathf.Rad2Deg;
            yaw = Mathf.Clamp(yaw, -MaxYaw, MaxYaw);
            pit = Mathf.Clamp(pit, -MaxPitch, MaxPitchUp);
            Vector3 a = Quaternion.AngleAxis(yaw, Vector3.up) * fwd;
            // The aim is rebuilt from the clamped yaw and pitch, so it never points more than 55°
            // sideways, 58° down or 32° up.
            a = Quaternion.AngleAxis(-pit, Vector3.Cross(Vector3.up, a).normalized) * a;

            // swing plane normal, rolled about the aim and tilted by the cone
            Vector3 up0 = Vector3.ProjectOnPlane(Vector3.up, a);
            // If the aim is nearly vertical, backward is used as the plane's up.
            if (up0.sqrMagnitude < 1e-4f) up0 = -fwd;
            up0.Normalize();
            Vector3 n = Quaternion.AngleAxis(roll, a) * up0;
            float ph = Cone * Mathf.Deg2Rad;
            n = (n * Mathf.Cos(ph) - a * Mathf.Sin(ph)).normalized;
            // Hit reach puts about the middle of the blade on the surface, within 0.62 to 0.98 of
            // the arm. For example, rd 0.8 and armLen 0.6 give about 0.967.
            float rHit = Mathf.Clamp((rd - BladeLen * 0.55f) / armLen, 0.62f, RHit);

            float th = Theta(age);
            Vector3 hpos = HandAt(th, shoulder, a, n, fwd, rHit, out Vector3 blade);

            Vector3 pole = rt * PoleOut - Vector3.up * PoleDown + fwd * PoleFwd;
            Ik.TwoBone(upper, fore, hand, hpos, pole, w);

            // twist to line up the blade
            if (k1 && k4)
            {
                // The line between the two fingers is taken as the hand's current blade direction.
                Vector3 cur = k1.position - k4.position;
                if (cur.sqrMagnitude > 1e-8f)
                    hand.rotation = Quaternion.Slerp(
                        hand.rotation, Quaternion.FromToRotation(cur.normalized, blade) * hand.rotation, w);
            }

            // These are read after IK and twist, so they match the final pose.
            HandPoint = hand.position;
            BladeTip = HandPoint + blade * BladeLen;
            Posed = true;

            // during the strike, trail a ribbon along the blade's arc

            if (ribbon && w > 0.5f && age >= WindUpEnd && age <= hitT + followT + 0.02f)
            {
                // on the first frame, start a little behind the current angle
                float from = float.IsNaN(lastTheta) ? Mathf.Max(th - RibbonFrom, -Wind * windMul) : lastTheta;
                // The angle only grows during the strike. A frame that advances less than 0.05°
                // adds nothing, but still moves lastTheta.
                if (th > from + 0.05f)
                {
                    if (!rib) rib = BladeRibbon.Get();
                    // One sample every 5°, from 1 to 40: a 23° step gives 5.
                    int seg = Mathf.Clamp(Mathf.CeilToInt((th - from) / 5f), 1, 40);
                    for (int i = 1; i <= seg; i++)
                    {
                        float f = Mathf.Lerp(from, th, i / (float)seg);
                        var p = HandAt(f, shoulder, a, n, fwd, rHit, out Vector3 bd);
                        rib.Add(p + bd * BladeBase, p + bd * (BladeLen * ribbonWidth), RibbonLife * Mathf.Max(0.6f, scale));
                    }
                }
            }
            // This is stored even when no ribbon was drawn, so the next frame continues from here.
            lastTheta = th;
        }

        /// <summary>Hand position and blade direction for a swing angle; the same mapping
        /// drives the ribbon, so the trail follows the cut exactly.</summary>
        Vector3 HandAt(float th, Vector3 shoulder, Vector3 a, Vector3 n, Vector3 fwd, float rHit, out Vector3 blade)
        {
            // Reach eases from RWind at full wind-up to rHit at the hit, then toward RFollow by
            // the end of the follow-through. bv pushes the hand forward only while winding.
            float wind = Wind * windMul;
            Vector3 dir = Quaternion.AngleAxis(th, n) * a;
            float r, bv;
            if (th < 0f)
            {
                float t = 1f - Mathf.Clamp01(-th / wind);
                float m = t * t * (3f - 2f * t);
                r = Mathf.Lerp(RWind, rHit, m);                     // reach grows from wind-up to hit
                bv = 1f - m;
            }
            else
            {
                r = Mathf.Lerp(rHit, RFollow, Mathf.Clamp01(th / Follow));
                bv = 0f;
            }
            // The lag shrinks linearly to zero at 120° either side of the hit.
            float lag = BladeLag * Mathf.Clamp01(1f - Mathf.Abs(th) / 120f);
            Vector3 flat = dir - n * Vector3.Dot(dir, n);
            // dir is flattened onto the swing plane, because the cone tilt lifts it out. If that
            // leaves almost nothing, dir itself is used.
            blade = Quaternion.AngleAxis(-lag, n) * (flat.sqrMagnitude > 1e-4f ? flat.normalized : dir);
            return shoulder + dir * (r * armLen) + fwd * (WindFwd * bv);
        }

        /// <summary>Forgets the last swing angle so a new strike does not join its
        /// ribbon to the previous one.</summary>
        public void End() { lastTheta = float.NaN; }
    }
}
