// Stand-in for RoR2's character movers (game not available here): a plain kinematic motor with gravity and ground probe, facing, rigidbody mover.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMotor : NetworkBehaviour
    {
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool useGravity = true;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public bool isGrounded { get; private set; }
        public bool isFlying => !useGravity;
        KinematicCharacterMotor _kcm;
        public KinematicCharacterMotor Motor => _kcm ? _kcm : (_kcm = GetComponent<KinematicCharacterMotor>() ? GetComponent<KinematicCharacterMotor>() : gameObject.AddComponent<KinematicCharacterMotor>());
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        CharacterBody _body;
        CapsuleCollider _capsule;
        CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        CapsuleCollider capsule => _capsule ? _capsule : (_capsule = GetComponent<CapsuleCollider>());

        public float capsuleHeight => capsule ? capsule.height * Mathf.Abs(transform.lossyScale.y) : 2f;
        public float capsuleRadius => capsule ? capsule.radius * Mathf.Abs(transform.lossyScale.x) : 0.5f;
        public float walkSpeed => body ? body.moveSpeed : 0f;
        public float acceleration => body ? body.acceleration : 0f;

        void Awake() { _ = Motor; }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f || !alwaysApply && force.sqrMagnitude < 0.0001f) return;
            Vector3 dv = force / mass;
            if (isGrounded && dv.y > 0f) { Motor.ForceUnground(); isGrounded = false; }
            velocity += dv;
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        void FixedUpdate()
        {
            if (!hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;

            // Horizontal: accelerate toward moveDirection * walkSpeed; in the air only by airControl.
            float control = isGrounded ? 1f : (disableAirControlUntilCollision ? 0f : airControl);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 want = new Vector3(moveDirection.x, 0f, moveDirection.z) * walkSpeed;
            flat = Vector3.MoveTowards(flat, want, acceleration * control * dt);
            velocity.x = flat.x; velocity.z = flat.z;

            if (!isGrounded && useGravity) velocity.y += Physics.gravity.y * dt;
            if (velocity.y > 0f && isGrounded) { isGrounded = false; Motor.ForceUnground(); }

            float oldY = transform.position.y;
            Vector3 pos = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            // Ground probe straight down (from above both the old and the new centre) onto world geometry.
            isGrounded = false;
            float half = capsuleHeight * 0.5f;
            Vector3 from = new Vector3(pos.x, Mathf.Max(pos.y, oldY) + half, pos.z);
            // Grounding here comes only from one downward ray against the world layer, so standing
            // on anything else leaves the body airborne and falling.
            if (velocity.y <= 0f && Motor.MustUngroundTime <= 0f && !isFlying
                && Physics.Raycast(from, Vector3.down, out RaycastHit hit, from.y - (pos.y - half - 0.05f), LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                pos.y = hit.point.y + half;
                isGrounded = true;
                velocity.y = 0f;
                jumpCount = 0;
                disableAirControlUntilCollision = false;
            }
            // Motor.SetPosition teleports the body without a collision sweep, so walls, ceilings
            // and slopes do not stop this stub; the game's CharacterMotor moves through the
            // kinematic controller's collision solving instead.
            Motor.SetPosition(pos);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public Vector3 moveVector;
        float _yaw;

        public float yaw
        {
            get => _yaw;
            set { _yaw = value; Apply(); }
        }

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
            }
        }

        void Awake() { _yaw = (targetTransform ? targetTransform : transform).eulerAngles.y; }

        void FixedUpdate()
        {
            Vector3 m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude > 0.0001f)
            {
                float target = Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, target, turnSpeed * Time.fixedDeltaTime);
            }
            Apply();
        }

        void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }

    // Mover for bodies without a CharacterMotor (fliers): pushes its rigidbody toward moveVector.
    public class RigidbodyMotor : MonoBehaviour
    {
        public Rigidbody rigid;
        public Vector3 moveVector;

        void Awake() { if (!rigid) rigid = GetComponent<Rigidbody>(); }

        void FixedUpdate()
        {
            CharacterBody b = GetComponent<CharacterBody>();
            if (!rigid || rigid.isKinematic || !b) return;
            Vector3 want = moveVector * b.moveSpeed;
            rigid.velocity = Vector3.MoveTowards(rigid.velocity, want, b.acceleration * Time.fixedDeltaTime);
        }
    }
}
