using EntityStates;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>Keeps the body still; only the highest interrupt priorities can end it.</summary>
    public sealed class IllusionIdle : BaseState
    {
        /// <summary>
        /// Move direction is zeroed every physics step, after the base update.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // No movement input.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        /// <summary>
        /// Only interrupts at priority 9 or above can end this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }
}
