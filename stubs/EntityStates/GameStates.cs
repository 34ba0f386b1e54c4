// Stand-in for the game's own monster/survivor states that src imports by namespace (game not available here).
namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState { }
}

namespace EntityStates.BrotherMonster
{
    public class TrueDeathState : BaseState { }
}
