/*
 * Each job is driven through the shared game host with the inherited text commands (Run), and the
 * outcome is read back from bodies, health, the captured log, Loss totals and
 * AkSoundEngine.Posted. Most tests start with "spawn" and place enemies as "enemy x y z" with
 * optional flags such as still, boss and level=N. Tests that change a Tuning value save it first
 * and restore it in a finally block, so a failing run cannot leak the changed value into later
 * tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace ItachiMod.Tests
{
    // One test a job (example/jobs.txt), driven through the host as a player would.
    public class JobTests : GameTest
    {
        public JobTests(GameFixture game) : base(game) { }

        [Fact]
        public void Job01_Start()
        {
            // Groups 1 and 3 allow a minus sign so that a -1 index is captured and can be rejected
            // below; groups 2 and 4 are plain counts.
            Match m = Regex.Match(Game.StartLog, @"ITACHI_READY body=(-?\d+) skills=(\d+) survivor=(-?\d+) skins=(\d+)");
            Assert.True(m.Success, "no ITACHI_READY line");
            Assert.NotEqual("-1", m.Groups[1].Value);
            Assert.NotEqual("-1", m.Groups[3].Value);
            // The character must register exactly 8 skills and 2 skins.
            Assert.Equal("8", m.Groups[2].Value);
            Assert.Equal("2", m.Groups[4].Value);
        }

        [Fact]
        public void Job02_Settings()
        {
            Run("spawn");
            Assert.Equal(150f, Survivor.healthComponent.fullHealth);
            // Checks the start log reports that exactly one untouched config entry received the
            // newer defaults.
            Assert.Contains("ITACHI_CONFIG 0.3.0 defaults applied to 1 untouched entries", Game.StartLog);
            string cfg = File.ReadAllText(Host.ConfigPath);
            // [^\[]* cannot cross a '[' character, so the Recharge key must sit inside the M2
            // Phoenix Flower section and not in a later one.
            Assert.Matches(@"\[M2 Phoenix Flower\][^\[]*\nRecharge = 5\n", cfg);
            // The loaded skill definition must match the value written to the file.
            Assert.Equal(5f, Slot("Itachi_m2").skillDef.baseRechargeInterval);
            Assert.Matches(@"\[Debug\][^\[]*\nDefaults version = 31\n", cfg);
        }

        [Fact]
        public void Job03_M1ChainsFourHitsWithTheCrowClone()
        {
            // The enemy stands 3 m ahead and doesn't move, and level 8 keeps it alive through the
            // whole string.
            Run("spawn", "enemy 0 0 3 still level=8", "aim enemy1");
            CharacterBody e = Body("enemy1");
            // The waits sit between presses so each press continues the string rather than being
            // dropped; the final 1 s lets the last hit land.
            Run("press m1", "wait 0.3", "press m1", "wait 0.3", "press m1", "wait 0.4", "press m1", "wait 1");
            // Index i-1 holds the coefficient for hit i.
            float[] coef = { Tuning.M1Hit1.Value, Tuning.M1Hit2.Value, Tuning.M1Hit3.Value, Tuning.M1Hit4.Value };
            // A hit's damage may come from the survivor, the clone or both, so their losses are
            // summed; with coefficient 1.2 and damage 12 the pair must reach 14.3 (14.4 less 0.1
            // of rounding slack).
            for (int i = 1; i <= 4; i++)
                Assert.True(Loss("M1." + i) + Loss("M1." + i + ".clone") >= coef[i - 1] * Survivor.damage - 0.1f, "hit " + i);
            // The clone must itself deal damage on hits 3 and 4.
            Assert.True(Loss("M1.3.clone") > 0f && Loss("M1.4.clone") > 0f, "the clone strikes on hits 3 and 4");
            // The enemy's total health lost must exceed the summed coefficients times damage, less
            // 10 of slack.
            Assert.True(e.healthComponent.fullHealth - Hp(e) > coef.Sum() * Survivor.damage - 10f);
        }

        [Fact]
        public void Job04_M2FlamesAndShurikenHitTheAimedEnemies()
        {
            // Two still enemies at x = -3 and x = 3, and the aim point lies between them at height
            // 1.
            Run("spawn", "enemy -3 0 15 still", "enemy 3 0 15 still", "aim 0 1 15", "press m2", "wait 2");
            // d is the M2 base damage; the flame and shuriken parts each scale it by their own
            // factor.
            float d = Tuning.M2Flames.Value * Survivor.damage;
            Assert.True(Loss("M2.flame") >= d * Tuning.M2FlameDamage.Value - 0.1f);
            Assert.True(Loss("M2.shuriken") >= d * Tuning.M2ShurikenDamage.Value - 0.1f);
            // Both enemies must have lost some health.
            foreach (string n in new[] { "enemy1", "enemy2" }) Assert.True(Hp(Body(n)) < Body(n).healthComponent.fullHealth, n);
        }

        [Fact]
        public void Job05_ShiftDecoyExplodesInItsRadiusThenSwaps()
        {
            // The second enemy stands CloneRadius + 4 m to the side of the aim point, so it lies
            // outside the blast; Invariant keeps the decimal point whatever the culture, writing
            // 8.5 rather than 8,5.
            Run("spawn", "enemy 0 0 25 still level=8", Invariant($"enemy {Tuning.CloneRadius.Value + 4f} 0 20 still"), "aim 0 0 20", "press shift");
            // Unity's bool conversion on the decoy is false when it is missing or destroyed.
            CrowDecoy decoy = CrowDecoy.SwapTarget(Survivor);
            Assert.True(decoy, "no decoy");
            // Flat ignores height, so the decoy must stand within 1 m of the aim point on the
            // ground plane.
            Assert.True(Flat(decoy.transform.position - new Vector3(0f, 0f, 20f)) < 1f);
            CharacterBody near = Body("enemy1"), far = Body("enemy2");
            // The 9 s wait runs past the decoy's fuse.
            Run("wait 9");
            Assert.False(decoy, "the decoy outlived its fuse");
            Assert.True(Loss("CrowClone") > 0f && Hp(near) < near.healthComponent.fullHealth);
            // The far enemy's health must be untouched, which proves the explosion kept to its
            // radius.
            Assert.Equal(far.healthComponent.fullHealth, Hp(far));
            // A second decoy is placed after the wait; its position is read before the next press,
            // which performs the swap.
            Run("wait 8", "press shift", "wait 1");
            Vector3 stood = CrowDecoy.SwapTarget(Survivor).transform.position;
            Run("press shift");
            // The swap hides the whole model, outline shells included, and shows it all again after.
            Renderer[] model = Survivor.modelLocator.modelTransform.GetComponentsInChildren<Renderer>();
            // At least one outline renderer must exist, or the hidden-model check below would not
            // cover the shells.
            Assert.Contains(model, r => r.name.EndsWith("_outline"));
            // Right after the swap press, no renderer of the model may be enabled.
            Assert.DoesNotContain(model, r => r.enabled);
            Run("wait 2");
            Assert.All(model, r => Assert.True(r.enabled, r.name));
            // The survivor must end within 0.5 m, horizontally, of the spot where the decoy stood.
            Assert.True(Flat(Survivor.transform.position - stood) < 0.5f, "the survivor is not where the decoy stood");
        }

        [Fact]
        public void Job06_AmaterasuBurnsUntilDeathAndLeavesBlackFire()
        {
            // enemy2 stands 1.5 m beside the target at level 8, where the black fire left behind
            // can reach it.
            Run("spawn", "enemy 0 0 15 still", "enemy 1.5 0 16 still level=8", "aim 0 1 15", "press r");
            HealthComponent target = Body("enemy1").healthComponent;
            CharacterBody neighbour = Body("enemy2");
            Run("wait 10");
            Assert.True(Loss("Amaterasu.ignite") > 0f);
            // At least three burn ticks must appear in the log within the 10 s.
            Assert.True(Regex.Matches(Log, @"DAMAGE source=Amaterasu\.burn ").Count >= 3);
            // The target passes if it was destroyed, so Unity's bool is false, or if it is no
            // longer alive.
            Assert.True(!target || !target.alive, "the burning target survived");
            // The neighbour must take damage from the fire patch.
            Assert.True(Loss("Amaterasu.patch") > 0f && Hp(neighbour) < neighbour.healthComponent.fullHealth);

            // A boss burn of two seconds ticks every half second, the last at its expiry: four ticks.
            float boss = Tuning.AmaBossDuration.Value;
            // A shorter boss burn makes the tick count exact and quick to reach.
            Tuning.AmaBossDuration.Value = 2f;
            // The captured output is emptied so the count below sees only the boss run's lines.
            Game.Out.GetStringBuilder().Clear();
            // A level-20 boss outlives the 2 s burn, and the 4 s wait covers the whole burn.
            try { Run("clear", "spawn", "enemy 0 0 15 still boss level=20", "aim 0 1 15", "press r", "wait 4"); }
            finally { Tuning.AmaBossDuration.Value = boss; }
            // Ticks at 0.5, 1.0, 1.5 and 2.0 s give four matches.
            Assert.Equal(4, Regex.Matches(Log, @"DAMAGE source=Amaterasu\.burn ").Count);
        }

        [Fact]
        public void Job07_EphemeralDeceivesAndStrikesTheWatchers()
        {
            // Two moving enemies stand ahead and a still one faces away 20 m behind; the 0.3 s
            // wait comes before the press.
            Run("spawn", "enemy -5 0 20", "enemy 5 0 20", "enemy 0 0 -20 still away", "aim 0 1 20", "wait 0.3", "press x");
            // A crow shows only while it flies: once it has turned into a shuriken, none stays behind at a standstill.
            var crows = new Dictionary<Transform, Vector3>();
            // frozen counts steps in which a visible crow held exactly the position it had on the
            // step before.
            int frozen = 0;
            // Each pass advances the host by one step, and 200 steps cover the flight.
            for (int i = 0; i < 200; i++)
            {
                Host.Step();
                foreach (EphMissiles flock in Object.FindObjectsOfType<EphMissiles>())
                    foreach (Transform c in flock.transform)
                        if (c.name != "ItachiEphCrow" || !c.gameObject.activeSelf) crows.Remove(c);
                        else { if (crows.TryGetValue(c, out Vector3 p) && p == c.position) frozen++; crows[c] = c.position; }
            }
            // Any crow that stood still for even one step while shown fails the test.
            Assert.Equal(0, frozen);
            foreach (string n in new[] { "enemy1", "enemy2" })
                Assert.True(Body(n).HasBuff(Deception.Deceived) && Hp(Body(n)) < Body(n).healthComponent.fullHealth, n);
            CharacterBody away = Body("enemy3");
            // The enemy behind, facing away, must be neither deceived nor hurt.
            Assert.False(away.HasBuff(Deception.Deceived));
            Assert.Equal(away.healthComponent.fullHealth, Hp(away));
            Assert.True(Loss("Ephemeral.shuriken1") > 0f);
            Assert.Contains("SOUND Play_Itachi_S_EphForm on ItachiIllusion", Log);
        }

        [Fact]
        public void Job08_TsukuyomiHoldsThrustsAndDeceives()
        {
            // The level-20 enemy 10 m ahead survives the whole hold.
            Run("spawn", "enemy 0 0 10 still level=20", "aim enemy1", "wait 0.3", "press c");
            CharacterBody e = Body("enemy1");
            // The victim wears more textures than the grey copies' cache holds: each copy stays whole while it is shown.
            var worn = new List<Renderer>();
            var own = new List<Material>();
            for (int i = 0; i < 50; i++)
            {
                // 50 extra textured renderers under the victim's model.
                var r = new GameObject("patch" + i).AddComponent<MeshRenderer>();
                r.transform.SetParent(e.modelLocator.modelTransform, false);
                // Each patch gets its own material and texture, so every one is a distinct texture
                // to cache.
                r.sharedMaterial = new Material(Shader.Find("Patch")) { renderQueue = 3000, mainTexture = new Texture2D(4, 4) };
                worn.Add(r); own.Add(r.sharedMaterial);
            }
            var states = new List<System.Type>();
            int shown = 0;
            // Each of the 300 passes collects the Body machine's states over 0.02 s and then
            // checks the patches.
            for (int f = 0; f < 300; f++)
            {
                states.AddRange(States(e, "Body", 0.02f));
                for (int i = 0; i < worn.Count; i++)
                    if (worn[i].sharedMaterial != own[i]) { shown++; Assert.True(worn[i].sharedMaterial.mainTexture, "patch" + i); }
            }
            Assert.True(shown > 0, "the grey copies never showed");
            Assert.Contains(typeof(TsukuyomiHeld), states);
            // After the hold, the victim's Body machine must be back in GenericCharacterMain.
            Assert.IsType<GenericCharacterMain>(EntityStateMachine.FindByCustomName(e.gameObject, "Body").state);
            // Every phase of the sequence must deal damage under its own source name.
            foreach (string s in new[] { "stab1", "stab2", "stab3", "stab4", "stab5", "stab6", "final", "break" })
                Assert.True(Loss("Tsukuyomi." + s) > 0f, s);
            Assert.True(e.HasBuff(Deception.Deceived));
            Assert.Contains("ITACHI_TSK nightmare victim=MercBody", Log);
            // The renderer count logged on the TSK_LOOK line must be positive.
            Assert.True(int.Parse(Regex.Match(Log, @"TSK_LOOK renderers=(\d+)").Groups[1].Value) > 0, "the victim's look found no renderer");
            Assert.DoesNotContain("UNITY Exception", Log);
        }

        [Fact]
        public void Job09_PassiveDeceivedTakesABonusCritOnce()
        {
            // Ephemeral (x) deceives the enemy, and the 4 s wait lets it land.
            Run("spawn", "enemy 0 0 12 level=8", "aim enemy1", "wait 0.3", "press x", "wait 4");
            CharacterBody e = Body("enemy1");
            Assert.True(e.HasBuff(Deception.Deceived));
            Run("press m1", "wait 1");
            // The deceived hit is scored as a crit with the bonus on top: coefficient 1.5, damage
            // 12, crit multiplier 2 and bonus 0.5 give 1.5 × 12 × 2 × 1.5 = 54.
            float expected = Tuning.M1Hit1.Value * Survivor.damage * Survivor.critMultiplier * (1f + Tuning.DeceiveBonus.Value);
            Assert.InRange(Loss("M1.1"), expected - 0.1f, expected + 0.1f);
            // The bonus consumes the mark, so a second hit would get no bonus.
            Assert.False(e.HasBuff(Deception.Deceived), "the mark was not used up");
        }

        [Fact]
        public void Job10_TabletUnlocksTheSurvivor()
        {
            Run("spawn");
            // The pair holds the profile's unlock state before and after the tablet.
            var (before, after) = Game.Unlock();
            Assert.False(before, "the profile had the unlock before any tablet");
            Assert.True(after, "the tablet did not grant the achievement and the unlockable");
        }

        [Fact]
        public void Job11_LobbyPostsTheSelectLines()
        {
            Run("spawn");
            // The survivor is unlocked before the lobby; the finally block leaves the lobby even
            // if an assertion fails.
            Game.Unlock();
            try
            {
                Run("lobby", "wait 0.3");
                // Each step must post its own select line: the default one, the english loadout
                // one and the casual skin one.
                Assert.Contains("Play_Itachi_V_Select", AkSoundEngine.Posted);
                Run("loadout english", "wait 0.3");
                Assert.Contains("Play_Itachi_VE_Select", AkSoundEngine.Posted);
                Run("skin casual", "wait 0.3");
                Assert.Contains("Play_Itachi_VE_SelectKid", AkSoundEngine.Posted);
            }
            finally { Run("leave"); }
        }

        [Fact]
        public void Job12_EnglishVoiceUsesVE()
        {
            Run("loadout english", "spawn", "enemy 0 0 15 still", "aim enemy1", "press r", "wait 1");
            Assert.Contains("Play_Itachi_VE_Amaterasu", AkSoundEngine.Posted);
            // With the english loadout, no event from the V_ family may be posted.
            Assert.DoesNotContain(AkSoundEngine.Posted, ev => ev.StartsWith("Play_Itachi_V_"));
        }

        [Fact]
        public void Job13_CasualSkinShowsOnTheBody()
        {
            Run("skin casual", "spawn");
            // Index 1 is the casual skin, and the model's skin controller must agree.
            Assert.Equal(1, CharVisual.Find(Survivor).ShownSkin);
            Transform model = Survivor.modelLocator.modelTransform;
            Assert.Equal(1, model.GetComponent<ModelSkinController>().currentSkinIndex);
            // Only the Skin1 child may exist among transforms whose names start with Skin.
            Assert.Equal(new[] { "Skin1" }, model.GetComponentsInChildren<Transform>().Select(t => t.name).Where(n => n.StartsWith("Skin")));
        }

        [Fact]
        public void Job14_WallRunRunsAlongAndHoldsTheFall()
        {
            // The spawn at x = -9.2 puts the survivor beside the wall; moving forward and then
            // jumping should start a run along it.
            Run("spawn -9.2 0 -10", "move 0 1", "wait 0.3", "jump", "wait 0.3");
            Assert.True(Survivor.GetComponent<WallRun>().OnWall, "jumping along the wall does not run on it");
            // Forward speed must equal WallSpeed to two decimal places.
            Assert.Equal(Tuning.WallSpeed.Value, Survivor.characterMotor.velocity.z, 2);
            // Falling beside the wall, the descent is held to the run's minimum angle (plus a frame of gravity), where a
            // free fall would drop over 2 m in that half second.
            Run("spawn -9.2 7 -10", "wait 0.5");
            float y = Survivor.transform.position.y;
            Run("wait 0.5");
            Assert.True(Survivor.GetComponent<WallRun>().OnWall);
            // held is the drop allowed in 0.5 s at the minimum angle; WallSpeed 10 and a Value of
            // -20 give 10 × tan(20°) × 0.5 ≈ 1.82 m.
            float held = Tuning.WallSpeed.Value * Mathf.Tan(-Tuning.WallMinimumAngle.Value * Mathf.Deg2Rad) * 0.5f;
            // The drop must be non-negative and no more than held plus 0.15 m.
            Assert.InRange(y - Survivor.transform.position.y, 0f, held + 0.15f);
        }

        [Fact]
        public void Job15_DeathRagdolls()
        {
            Run("spawn");
            // The body and its visual are captured before the lethal hit.
            CharacterBody s = Survivor;
            CharVisual v = CharVisual.Find(s);
            Run("hurt survivor 9999");
            Assert.IsType<ItachiDeath>(EntityStateMachine.FindByCustomName(s.gameObject, "Body").state);
            Assert.True(v.Dying);
            // A ragdoll shows as Rigidbody components under the presentation.
            Assert.NotEmpty(v.Presentation.GetComponentsInChildren<Rigidbody>());
        }

        [Fact]
        public void Job16_MonsterMasterSpawnsItachiOnTheMonsterTeamAndItsM1HitsInRange()
        {
            // A monster 40 m away must not hit within 1 s.
            Run("spawn", "monster 40 0 40", "wait 1");
            Assert.DoesNotContain("by monster1", Log);
            // After a clear, a monster 8 m away has 4 s to close in and attack.
            Run("clear", "monster 0 0 8", "wait 4");
            CharacterBody m = Body("monster1");
            // The monster must use the Itachi body and belong to the monster team.
            Assert.Equal(BodyCatalog.FindBodyIndex(Plugin.Body), m.bodyIndex);
            Assert.Equal(TeamIndex.Monster, m.teamComponent.teamIndex);
            // The log must show the survivor losing health to monster1's Primary skill.
            Assert.Matches(@"HIT survivor -[\d.]+ by monster1 \[Primary\]", Log);
        }

        [Fact]
        public void Job17_BossKillQueuesTheKillLine()
        {
            // The M1 string's own voice line (a 35% roll) would hold the voice slot; the setting turns it off here.
            float chance = Tuning.PrimaryVoiceChance.Value;
            // A zero chance keeps the M1 voice line from posting.
            Tuning.PrimaryVoiceChance.Value = 0f;
            // The boss is pre-hurt by 100 so that the M1 string kills it within the second.
            try { Run("spawn", "enemy 0 0 3 still boss", "hurt enemy1 100", "aim enemy1", "press m1", "wait 1"); }
            finally { Tuning.PrimaryVoiceChance.Value = chance; }
            Assert.Contains("Play_Itachi_V_KillBoss", AkSoundEngine.Posted);
        }

        /// <summary>
        /// Flat returns the distance on the ground plane; the Vector3 is a struct, so setting y
        /// does not change the caller's vector.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
    }
}
