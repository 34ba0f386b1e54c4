using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // Wall running: airborne beside a wall and moving along it, the body runs on the wall at
    // WallSpeed (scaled with move speed), never descending more steeply than WallMinimumAngle. A
    // jump press while on the wall belongs to the wall run: it kicks off the wall.
    public sealed class WallRun : MonoBehaviour
    {
        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        bool on;
        float blockedUntil, kickedAt = -1f;

        public static void Install()
        {
            Plugin.Log.LogInfo("ITACHI_WALLRUN speed=" + Tuning.WallSpeed.Value + " minAngle=" + Tuning.WallMinimumAngle.Value);
        }

        public bool OnWall => on;

        /// <summary>True while the wall run takes the jump, including the step it kicked off.</summary>
        public bool OwnsJump() { return on || kickedAt == Time.fixedTime; }

        /// <summary>Lets go of the wall before a teleport, and stays off it for a moment.</summary>
        public void DetachForTeleport()
        {
            on = false;
            blockedUntil = Time.fixedTime + 0.25f;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
        }

        void FixedUpdate()
        {
            if (!body || !motor || !input || !body.hasEffectiveAuthority) return;
            Vector3 move = input.moveVector; move.y = 0f;
            Vector3 normal = Vector3.zero;
            bool was = on;
            on = !motor.isGrounded && Time.fixedTime >= blockedUntil && move.sqrMagnitude > 0.01f && FindWall(move.normalized, out normal);
            Vector3 along = on ? Vector3.ProjectOnPlane(move, normal) : Vector3.zero;
            along.y = 0f;
            // Running straight into the wall is not a wall run.
            if (along.sqrMagnitude < 0.01f) on = false;
            if (on != was) Combat.Trace?.Invoke("WALLRUN " + (on ? "on" : "off") + " at " + transform.position.ToString("0.0"));
            if (!on) return;
            if (input.jump.justPressed)
            {
                // Kick off the wall: away from it and up.
                on = false;
                kickedAt = Time.fixedTime;
                blockedUntil = Time.fixedTime + 0.3f;
                motor.velocity = normal * (body.jumpPower * 0.6f) + Vector3.up * body.jumpPower;
                Combat.Trace?.Invoke("WALLRUN kick at " + transform.position.ToString("0.0"));
                return;
            }
            float speed = Tuning.WallSpeed.Value * body.moveSpeed / Mathf.Max(0.01f, body.baseMoveSpeed);
            // Rising momentum is kept; falling is held to the minimum travel angle.
            float lowest = speed * Mathf.Tan(Tuning.WallMinimumAngle.Value * Mathf.Deg2Rad);
            motor.velocity = along.normalized * speed + Vector3.up * Mathf.Max(motor.velocity.y, lowest);
        }

        // A near-vertical world surface within reach to either side of the move, or ahead.
        bool FindWall(Vector3 move, out Vector3 normal)
        {
            Vector3 side = Vector3.Cross(Vector3.up, move);
            float reach = body.radius + 0.6f;
            foreach (Vector3 dir in new[] { side, -side, move })
                if (Physics.Raycast(body.corePosition, dir, out RaycastHit h, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(h.normal.y) < 0.3f)
                {
                    normal = h.normal;
                    return true;
                }
            normal = Vector3.zero;
            return false;
        }
    }
}
