// Stand-in for the KinematicCharacterController package (not available here): the motor holder CharacterMotor moves through.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        // Seconds during which ground snapping is suspended (ForceUnground).
        public float MustUngroundTime { get; private set; }

        void Awake() { if (!Capsule) Capsule = GetComponent<CapsuleCollider>(); }

        void FixedUpdate() { MustUngroundTime = Mathf.Max(0f, MustUngroundTime - Time.fixedDeltaTime); }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }

        public void ForceUnground(float time = 0.1f) { MustUngroundTime = Mathf.Max(MustUngroundTime, time); }
    }
}
