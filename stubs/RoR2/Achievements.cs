// Stand-in for RoR2's achievement system (game not available here): [RegisterAchievement] classes found by reflection,
// installed per local user, granting into the user's profile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        /// <summary>
        /// This stub takes lunarCoinReward and serverTrackerType but discards them, unlike the
        /// game's attribute, which keeps both.
        /// </summary>
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
        }
    }

    public class AchievementDef
    {
        public string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier, nameToken, descriptionToken;
        public Type type;
    }

    public static class AchievementManager
    {
        static readonly List<AchievementDef> defs = new List<AchievementDef>();
        public static event Action onAchievementsRegistered;
        public static IReadOnlyList<AchievementDef> allAchievementDefs => defs;
        internal static bool ready;

        public static AchievementDef GetAchievementDef(string achievementIdentifier) => defs.FirstOrDefault(d => d.identifier == achievementIdentifier);

        // Every BaseAchievement subclass with [RegisterAchievement] in every loaded assembly. The reward
        // unlockable then says how to get it through the achievement's name and description.
        internal static void CollectAchievementDefs()
        {
            defs.Clear();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (Type t in types)
                {
                    if (t.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(t)) continue;
                    var a = t.GetCustomAttribute<RegisterAchievementAttribute>();
                    if (a == null) continue;
                    if (GetAchievementDef(a.identifier) != null) { Debug.LogError("AchievementManager: duplicate achievement " + a.identifier); continue; }
                    string token = "ACHIEVEMENT_" + a.identifier.ToUpperInvariant();
                    var def = new AchievementDef
                    {
                        identifier = a.identifier, unlockableRewardIdentifier = a.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = a.prerequisiteAchievementIdentifier,
                        nameToken = token + "_NAME", descriptionToken = token + "_DESCRIPTION",
                        type = t
                    };
                    defs.Add(def);
                    UnlockableDef reward = UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier);
                    if (!string.IsNullOrEmpty(def.unlockableRewardIdentifier) && !reward)
                        Debug.LogError("AchievementManager: achievement " + def.identifier + " rewards unknown unlockable " + def.unlockableRewardIdentifier);
                    if (reward)
                    {
                        reward.getHowToUnlockString = () => Language.GetString(def.nameToken) + ": " + Language.GetString(def.descriptionToken);
                        reward.getUnlockedString = () => "Unlocked " + Language.GetString(def.nameToken);
                    }
                }
            }
            defs.Sort((x, y) => string.CompareOrdinal(x.identifier, y.identifier));
            ready = true;
            onAchievementsRegistered?.Invoke();
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList) u.achievementManager.Refresh();
        }
    }

    // One per local user: keeps an installed instance of every achievement the profile lacks
    // (and whose prerequisite it has).
    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        public UserProfile userProfile => localUser.userProfile;
        readonly Dictionary<string, BaseAchievement> installed = new Dictionary<string, BaseAchievement>();
        internal UserAchievementManager(LocalUser localUser) { this.localUser = localUser; }

        internal void Refresh()
        {
            if (!AchievementManager.ready || userProfile == null) return;
            foreach (var id in installed.Keys.Where(k => userProfile.HasAchievement(k)).ToArray()) Uninstall(id);
            foreach (AchievementDef d in AchievementManager.allAchievementDefs)
            {
                if (installed.ContainsKey(d.identifier) || userProfile.HasAchievement(d.identifier)) continue;
                if (!string.IsNullOrEmpty(d.prerequisiteAchievementIdentifier) && !userProfile.HasAchievement(d.prerequisiteAchievementIdentifier)) continue;
                var a = (BaseAchievement)Activator.CreateInstance(d.type);
                a.achievementDef = d; a.owner = this; a.localUser = localUser;
                installed[d.identifier] = a;
                a.OnInstall();
            }
        }

        void Uninstall(string id)
        {
            BaseAchievement a = installed[id];
            installed.Remove(id);
            a.OnUninstall();
        }

        internal void GrantAchievement(AchievementDef d)
        {
            if (userProfile.HasAchievement(d.identifier)) return;
            UnlockableDef reward = UnlockableCatalog.GetUnlockableDef(d.unlockableRewardIdentifier);
            if (reward) userProfile.GrantUnlockable(reward);
            userProfile.AddAchievement(d.identifier, true);
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        public UserAchievementManager owner;
        public AchievementDef achievementDef;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }

        // Gives the achievement and its reward to this user's profile; the profile change uninstalls it.
        public void Grant() { owner?.GrantAchievement(achievementDef); }
    }
}
