using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // Read a body's motion through whatever channel carries it: the motor for the body this client
    // owns, and for other bodies a velocity measured from the synchronised transform, with jumps
    // detected from sudden rises in vertical speed.
    public sealed class ItachiRemoteMotion : MonoBehaviour
    {
        // test hook: drive the remote path on the body this client owns, without a second machine.
        public static bool ForceRemote;
        CharacterBody body;
        CharacterMotor motor;
        Vector3 lastPosition;
        bool primed;
        Vector3 raw, smooth;
        int recentAt;
        readonly float[] recentVy = new float[8];
        float lastJumpAt = -10f;

        public int JumpCount { get; private set; }
        /// <summary>
        /// Never resets, unlike JumpCount. Comparing against a stored value reveals new jumps.
        /// </summary>
        public int JumpSerial { get; private set; }
        public float LastJumpAt { get { return lastJumpAt; } }

        /// <summary>
        /// At most one component per body; it is added on first request.
        /// </summary>
        public static ItachiRemoteMotion For(CharacterBody b)
        {
            if (!b) return null;
            var existing = b.GetComponent<ItachiRemoteMotion>();
            return existing ? existing : b.gameObject.AddComponent<ItachiRemoteMotion>();
        }

        void Awake() { body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); }

        public bool Owner { get { return motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority; } }
        public bool Remote { get { return ForceRemote || !Owner; } }

        public Vector3 Velocity { get { return Remote ? smooth : (motor ? motor.velocity : Vector3.zero); } }
        public Vector3 RawVelocity { get { return Remote ? raw : (motor ? motor.velocity : Vector3.zero); } }
        /// <summary>
        /// Uses the motor for remote bodies too. The raycast starts 0.3 above the feet and reaches
        /// 0.25 below them.
        /// </summary>
        public bool Grounded { get { return motor ? motor.isGrounded : Probe(); } }
        public int Jumps { get { return Remote ? JumpCount : (motor ? motor.jumpCount : 0); } }
        public bool Sprinting { get { return body && body.isSprinting; } }

        bool Probe()
        {
            return body && Physics.Raycast(body.footPosition + Vector3.up * 0.3f, Vector3.down, 0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Re-primes after being disabled, so the gap is not read as one huge velocity.
        /// </summary>
        void OnEnable() { primed = false; }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            Vector3 now = transform.position;
            if (!primed)
            {
                primed = true;
                lastPosition = now;
                raw = smooth = Vector3.zero;
                return;
            }
            Vector3 inst = (now - lastPosition) / dt;
            lastPosition = now;
            // 22500 = 150². A measured speed above 150 m/s is treated as a jump in position and
            // clears the estimate.
            if (inst.sqrMagnitude > 22500f) { raw = smooth = Vector3.zero; return; }   // teleport, respawn
            raw = inst;
            // Time constant 1/22 s. At dt = 0.02 each step moves 1 − e^−0.44 ≈ 36% toward the new
            // sample.
            smooth = Vector3.Lerp(smooth, inst, 1f - Mathf.Exp(-dt * 22f));   // ~45ms, no overshoot, any rate
            // on landing, snap the vertical to the measured speed
            bool g = Grounded;
            if (g && !wasGrounded) smooth.y = inst.y;
            wasGrounded = g;

            // Lowest vertical speed over the last 8 fixed steps.
            float min = float.MaxValue;
            for (int i = 0; i < recentVy.Length; i++) min = Mathf.Min(min, recentVy[i]);
            if (g)
            {
                // 0.2s grace after a detected jump
                if (Time.time - lastJumpAt > 0.2f) JumpCount = 0;
            }
            else if (inst.y > 2f && inst.y - min > 7f && Time.time - lastJumpAt > 0.25f)
            {
                JumpCount++;
                JumpSerial++;
                lastJumpAt = Time.time;
                // Fills the window with the new speed, so the same rise cannot trigger again.
                for (int i = 0; i < recentVy.Length; i++) recentVy[i] = inst.y;
            }
            recentVy[recentAt] = inst.y;
            recentAt = (recentAt + 1) % recentVy.Length;
        }

        /// <summary>
        /// Starts true, so a body that begins on the ground does not count as landing.
        /// </summary>
        bool wasGrounded = true;
    }
}
