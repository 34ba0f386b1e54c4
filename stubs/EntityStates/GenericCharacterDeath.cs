// Stand-in for the game's GenericCharacterDeath (game not available here): the body stops, its model is left behind
// as a corpse and the server removes the body a moment later.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class GenericCharacterDeath : BaseState
    {
        protected float bodyPreservationDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        // The stand-in animator has no states to play; subclasses replace this with their own death visuals.
        protected virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!NetworkServer.active || fixedAge < bodyPreservationDuration) return;
            ModelLocator locator = modelLocator;
            if (locator && locator.modelTransform && !locator.noCorpse) locator.modelTransform.SetParent(null, true);
            Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
