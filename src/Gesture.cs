/*
 * Turns elapsed time into a frame number for a clip. Gesture leaves out any time spent paused. It
 * runs from startF to endF, either in a straight line or through a hit frame on two Hermite
 * curves. After the play time it can hold briefly and then drift on toward tailF. ActionPlay is a
 * plain linear timer over startF to endF. Callers set started and then read Frame each update.
 */
using UnityEngine;

namespace ItachiMod {
    public sealed class Gesture {
        public string clip;
        public float startF, endF, duration;
        public float started;

        public float playSeconds;

        public float tailSeconds;

        public float fadeIn = 0.06f;

        public float fadeOut = 0.12f;

        public float legsFrom;

        public float legsUntil;

        public bool fullBodyWhenStill = true;

        float pausedDone;

        float pauseFrom = -1f, pauseUntil = -1f;

        /// <summary>
        /// Time spent in the current pause so far, capped at pauseUntil. It is 0 when no pause has
        /// ever begun.
        /// </summary>
        float PauseNow => pauseFrom < 0f ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom;

        public float Age => Time.time - started - pausedDone - PauseNow;

        /// <summary>
        /// A pause that is still running ignores new requests. A finished pause is folded into
        /// pausedDone first, so Age leaves out every pause. Example: started=0, Pause(0.5) at t=1;
        /// at t=2, Age = 2-0-0-0.5 = 1.5.
        /// </summary>
        public void Pause(float s) { if (Paused) { return; } pausedDone += PauseNow; pauseFrom = Time.time; pauseUntil = Time.time + s; }

        public bool Paused => Time.time < pauseUntil;

        public float Play => playSeconds > 0f ? playSeconds : duration;

        public float Frame {
            get {
                float a = Age;
                float play = Play;

                // Hold phase: for holdSeconds after play ends, the frame eases out 12% of the way
                // toward tailF. Example: endF=10, tailF=20, t=0.5 gives 10+10*0.12*0.75 = 10.9.
                if (a > play && tailF > endF && holdSeconds > 0f && a <= play + holdSeconds) {
                    float t = (a - play) / holdSeconds;
                    return endF + (tailF - endF) * 0.12f * t * (2f - t);
                }

                // Tail phase starts where the hold ended, or at endF if there is no hold. Smooth01
                // clamps, so the frame then rests at tailF.
                if (a > play && tailF > endF && tailSeconds > 0f) {
                    return Mathf.Lerp(holdSeconds > 0f ? endF + (tailF - endF) * 0.12f : endF, tailF,
                        Smooth01((a - play - holdSeconds) / tailSeconds));
                }
                float nt = Mathf.Clamp01(a / play);
                // Without a hit frame, or with hitFrac outside (0,1), the frame moves linearly.
                if (hitF < 0f || hitFrac <= 0f || hitFrac >= 1f) {
                    return Mathf.Lerp(startF, endF, nt);
                }
                // vOut and vIn are the average slopes of the two segments, and vHit is their mean.
                // Sharing vHit as the tangent at hitF keeps the curve smooth there. Tangents are
                // multiplied by segment length because each Hermite parameter runs 0..1.
                float vOut = (hitF - startF) / hitFrac;
                float vIn = (endF - hitF) / (1f - hitFrac);
                float vHit = 0.5f * (vOut + vIn);
                if (nt < hitFrac) {
                    // A preEase other than 1 reshapes the timing of the approach to the hit only.
                    float u = preEase != 1f ? Mathf.Pow(nt / hitFrac, preEase) : nt / hitFrac;
                    return Hermite(startF, hitF, vOut * 0.85f * hitFrac, vHit * hitFrac, u);
                }
                float u2 = (nt - hitFrac) / (1f - hitFrac);
                return Hermite(hitF, endF, vHit * (1f - hitFrac), vIn * 0.8f * (1f - hitFrac), u2);
            }
        }

        static float Smooth01(float x) {
            x = Mathf.Clamp01(x);
            // Blends 35% smoothstep with 65% linear, so the ends ease in and out gently. x=0.5
            // still maps to 0.5.
            return x * x * (3f - 2f * x) * 0.35f + x * 0.65f;
        }

        static float Hermite(float p0, float p1, float m0, float m1, float s) {
            float s2 = s * s, s3 = s2 * s;
            // Cubic Hermite basis: passes through p0 at s=0 and p1 at s=1 with slopes m0 and m1.
            return (2f * s3 - 3f * s2 + 1f) * p0 + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * p1 + (s3 - s2) * m1;
        }
        public float hitF = -1f, hitFrac = 0.5f;
        public float tailF = -1f;
        public bool commit;
        public float preEase = 1f;

        public float holdSeconds;

        public float yawDeg;

        public float leanDeg;

        public float uprightDeg;

        public float headUp;

        public float guardL;

        public float capeFlare;
    }

    public sealed class ActionPlay {
        public string clip;

        public float startF, endF, duration;

        public float started;

        public float yaw;

        public bool holdEnd;

        public float loopA, loopB, loopPeriod;

        public float Age => Time.time - started;

        /// <summary>
        /// Duration is floored at 0.01 so it is never divided by zero. The frame stays at endF once
        /// Age passes duration.
        /// </summary>
        public float Frame => Mathf.Lerp(startF, endF, Mathf.Clamp01(Age / Mathf.Max(0.01f, duration)));
    }
}
