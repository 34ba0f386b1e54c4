/*
 * These tests check that skills refuse to fire without a valid target or room, that refused skills
 * keep their stock, and that Combat.Target accepts only a live body of another team.
 */
using RoR2;
using Xunit;

namespace ItachiMod.Tests
{
    // The error paths and rules the jobs rest on.
    public class RuleTests : GameTest
    {
        public RuleTests(GameFixture game) : base(game) { }

        [Fact]
        public void TsukuyomiWithNothingInSightKeepsItsStock()
        {
            // The aim points behind the survivor, where no enemy stands.
            Run("spawn", "aim 0 1 -20", "press c");
            Assert.DoesNotContain(typeof(Tsukuyomi), States(Survivor, "Weapon", 0.3f));
            // The stock must still be 1 after the refused press.
            Assert.Equal(1, Slot("Itachi_c").stock);
        }

        [Fact]
        public void DecoyWithNoStandingRoomIsRefusedAndRefunded()
        {
            // The aim point is 30 m straight up, where no decoy can stand.
            Run("spawn", "aim 0 30 0", "press shift", "wait 0.3");
            Assert.Contains("CROW_PLACE rejected", Log);
            Assert.False(CrowDecoy.SwapTarget(Survivor), "a decoy was placed");
            Assert.Equal(1, Slot("Itachi_shift").stock);
        }

        [Fact]
        public void TargetIsOnlyALiveBodyOfAnotherTeam()
        {
            Run("spawn", "enemy 0 0 5 still", "enemy 3 0 5 still");
            CharacterBody enemy = Body("enemy1"), ally = Body("enemy2");
            // Moving enemy2 onto the player team makes it an ally.
            ally.teamComponent.teamIndex = TeamIndex.Player;
            Assert.True(Combat.Target(enemy.mainHurtBox, Survivor), "enemy");
            Assert.False(Combat.Target(ally.mainHurtBox, Survivor), "ally");
            Assert.False(Combat.Target(Survivor.mainHurtBox, Survivor), "self");
            Run("hurt enemy1 9999");
            // A killed enemy is no longer a target.
            Assert.False(Combat.Target(enemy.mainHurtBox, Survivor), "dead");
        }
    }
}
