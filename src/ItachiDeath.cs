using EntityStates;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>
    /// The body's death: the generic death, with the rig handed to Ragdoll so it falls with the
    /// body's last velocity instead of playing Commando's death animation.
    /// </summary>
    public class ItachiDeath : GenericCharacterDeath
    {
        protected override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
            var v = CharVisual.Find(characterBody);
            if (v && !v.Dying)
            {
                Vector3 velocity = characterMotor ? characterMotor.velocity : rigidbody ? rigidbody.velocity : Vector3.zero;
                Ragdoll.Spawn(v, velocity);
                // Ragdoll leaves the visual as it was when a bone is missing.
                if (v.Dying) return;
            }
            base.PlayDeathAnimation(crossfadeDuration);
        }
    }
}
