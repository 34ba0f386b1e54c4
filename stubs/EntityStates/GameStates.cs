// Stand-in for the game's own monster/survivor states that src imports by namespace, and the spawn state a run puts
// a newly spawned body in (game not available here).
namespace EntityStates
{
    // The body arrives on the stage: it stands still for a moment, then goes to its machine's main state.
    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = UnityEngine.Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Frozen; }
    }
}

namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState { }
}

namespace EntityStates.BrotherMonster
{
    public class TrueDeathState : BaseState { }
}
