using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using ItachiExample;
using RoR2;
using Xunit;

namespace ItachiMod.Tests
{
    // The plug-in loads once per process: one Host for the whole run, started with job 2's .cfg lines.
    public sealed class GameFixture
    {
        public readonly Host Host;
        public readonly StringWriter Out = new StringWriter();
        public readonly string StartLog;
        (bool before, bool after)? unlock;

        public GameFixture()
        {
            Host = new Host(Path.Combine(Path.GetTempPath(), "itachi-tests-" + Guid.NewGuid().ToString("N")), Out);
            Host.Run("cfg Body | Base health = 150");
            Host.Run("cfg M2 Phoenix Flower | Recharge = 3");
            Host.Start();
            StartLog = Out.ToString();
        }

        // The one tablet read of the run (the profile is the process's): whichever test asks first reads it,
        // so the "before" seen is always the profile as it was before any tablet.
        public (bool before, bool after) Unlock()
        {
            bool Has() => Host.Profile.HasUnlockable(ItachiUnlock.Def) || Host.Profile.HasAchievement(ItachiUnlock.AchievementId);
            bool Both() => Host.Profile.HasUnlockable(ItachiUnlock.Def) && Host.Profile.HasAchievement(ItachiUnlock.AchievementId);
            if (unlock == null) { bool before = Has(); Host.Run("tablet"); unlock = (before, Both()); }
            return unlock.Value;
        }
    }

    [CollectionDefinition(Name)]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { public const string Name = "Game"; }

    // Every test starts on a fresh stage with the default loadout, no lobby pick, no posted sounds and an empty log.
    [Collection(GameCollection.Name)]
    public abstract class GameTest
    {
        protected readonly GameFixture Game;
        protected Host Host => Game.Host;
        protected CharacterBody Survivor => Host.Survivor;
        protected string Log => Game.Out.ToString();

        protected GameTest(GameFixture game)
        {
            Game = game;
            // The game's clock never goes back, and the plug-in's static timers (a shared sound cooldown, for one) rely on it:
            // after the stage's reset, the clock resumes past where the last test left it.
            float resume = UnityEngine.Time.time + 5f;
            Host.NewStage();
            UnityEngine.Time.Step(resume);
            UnityEngine.Time.fixedDeltaTime = 0.02f;
            Host.Profile.SetLoadout(new Loadout());
            Host.User.currentNetworkUser.bodyIndexPreference = BodyIndex.None;
            AkSoundEngine.Posted.Clear();
            Game.Out.GetStringBuilder().Clear();
        }

        protected void Run(params string[] lines) { foreach (string l in lines) Host.Run(l); }
        protected CharacterBody Body(string name) => Host.Find(name);
        protected static float Hp(CharacterBody b) => b.healthComponent.health;
        protected GenericSkill Slot(string name) => Survivor.GetComponents<GenericSkill>().First(g => g.skillDef && g.skillDef.skillName == name);

        // Health lost to one damage source, from the plug-in's damage trace.
        protected float Loss(string source) => Regex.Matches(Log, @"TRACE DAMAGE source=(\S+) .* loss=([\d.]+)")
            .Where(m => m.Groups[1].Value == source).Sum(m => float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));

        // Steps the game for that long, returning the states the body's machine went through (the current one first).
        protected List<Type> States(CharacterBody b, string machine, float seconds)
        {
            EntityStateMachine m = EntityStateMachine.FindByCustomName(b.gameObject, machine);
            var seen = new List<Type> { m.state?.GetType() };
            for (int i = Frames(seconds); i > 0; i--)
            {
                Host.Step();
                Type t = m ? m.state?.GetType() : null;
                if (t != seen[seen.Count - 1]) seen.Add(t);
            }
            return seen;
        }

        static int Frames(float seconds) => (int)Math.Round(seconds / UnityEngine.Time.fixedDeltaTime);
    }
}
