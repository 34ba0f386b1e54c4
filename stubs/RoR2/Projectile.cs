// Stand-in for RoR2's projectile and orb namespaces (game not available here); src only imports them, so each holds
// one empty type.

namespace RoR2.Projectile
{
    public class ProjectileController { }
}

namespace RoR2.Orbs
{
    public abstract class Orb { }
}
