// Stand-in for RoR2's projectile and orb namespaces (game not available here); src only imports them, so each holds
// just the basic ownership record the game hangs everything else on.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float procCoefficient = 1f;
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
    }
}
