/*
 * Creates the unlockable and its achievement text for the Itachi survivor and attaches the
 * unlockable to that survivor. After the game loads, it looks up KonohaMod.KonohaSignals by
 * reflection and subscribes OnTabletRead to its UchihaTabletRead event. When a tablet is read,
 * installed achievement instances whose local user owns the reader grant themselves. If none
 * matched, matching local profiles are granted directly. Build has to run before achievements
 * register and before load, or its handlers never fire.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
using R2API;

namespace ItachiMod {
    public static class ItachiUnlock {
        public const string UnlockableName = "Characters.Itachi";
        public const string AchievementId = "ItachiTruthOfTheUchiha";
        public const string Clue = "Discover the truth of the Uchiha";

        public static UnlockableDef Def;

        /// <summary>
        /// Counters and the bridge flag are only reported in log lines.
        /// </summary>
        public static bool BridgeFound;
        public static int Signals;
        public static int Grants;

        public static void Build(SurvivorDef survivor) {
            Def = ScriptableObject.CreateInstance<UnlockableDef>();
            Def.name = UnlockableName;
            Def.cachedName = UnlockableName;
            Def.nameToken = "ITACHI_UNLOCKABLE_NAME";
            Def.hidden = false;
            Def.achievementIcon = Media.Icon("portrait");
            Def.getHowToUnlockString = () => Clue;
            Def.getUnlockedString = () => Language.GetString("ITACHI_UNLOCKED");
            LanguageAPI.Add(Def.nameToken, "Itachi Uchiha");
            LanguageAPI.Add("ITACHI_UNLOCKED", "Itachi Uchiha has been unlocked.");

            // Gives the tokens ACHIEVEMENT_ITACHITRUTHOFTHEUCHIHA_NAME and _DESCRIPTION.
            string a = "ACHIEVEMENT_" + AchievementId.ToUpperInvariant();
            LanguageAPI.Add(a + "_NAME", "The Truth of the Uchiha");
            LanguageAPI.Add(a + "_DESCRIPTION", "Discover the truth of the Uchiha.");

            survivor.unlockableDef = Def;

            AchievementManager.onAchievementsRegistered += AfterRegistered;
            RoR2Application.onLoad += HookKonoha;
        }

        static void AfterRegistered() {
            try {
                if (Def) {
                    Def.getHowToUnlockString = () => Clue;
                    Def.getUnlockedString = () => Language.GetString("ITACHI_UNLOCKED");
                }
                // Only logs whether the achievement def and unlockable index exist. Failures
                // become warnings instead of propagating.
                var d = AchievementManager.GetAchievementDef(AchievementId);
                Plugin.Log.LogInfo("ITACHI_UNLOCK achievement=" + (d != null) + " unlockable=" + (Def ? Def.index.ToString() : "none"));
            } catch (Exception e) { Plugin.Log.LogWarning("ITACHI_UNLOCK register " + e.Message); }
        }

        static void HookKonoha() {
            try {
                Type t = null;
                // Scans every loaded assembly and stops at the first one defining the type.
                // Per-assembly lookup errors are swallowed. If the type or event is absent,
                // BridgeFound stays false and tablets never trigger the unlock.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    try { t = asm.GetType("KonohaMod.KonohaSignals", false); } catch { }
                    if (t != null) break;
                }
                var ev = t != null ? t.GetEvent("UchihaTabletRead", BindingFlags.Public | BindingFlags.Static) : null;
                if (ev != null) {
                    // The handler is static, so the target is null. A signature mismatch with the
                    // event type throws, and the outer catch logs it.
                    ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                        typeof(ItachiUnlock).GetMethod(nameof(OnTabletRead), BindingFlags.Public | BindingFlags.Static)));
                    BridgeFound = true;
                }
                Plugin.Log.LogInfo("ITACHI_UNLOCK bridge konoha=" + (t != null ? "present" : "absent") + " subscribed=" + BridgeFound);
            } catch (Exception e) { Plugin.Log.LogWarning("ITACHI_UNLOCK bridge failed " + e.Message); }
        }

        /// <summary>
        /// Found by name through reflection, so it must stay public static with these parameters.
        /// </summary>
        public static void OnTabletRead(CharacterBody reader, string path) {
            try {
                Signals++;
                int granted = 0;
                // Iterates a copy, so Live may change while awarding.
                foreach (var inst in TruthOfTheUchihaAchievement.Live.ToArray()) {
                    if (inst == null) continue;
                    if (inst.Owns(reader)) { inst.Award(); granted++; }
                }
                // Fallback when no installed achievement matched. Each local user whose cached or
                // network body is the reader, and who lacks the unlockable, gets the achievement
                // if missing and then the unlockable.
                if (granted == 0) {
                    foreach (var lu in LocalUserManager.readOnlyLocalUsersList) {
                        var p = lu?.userProfile;
                        if (p == null || !Def || p.HasUnlockable(Def)) continue;
                        bool owns = lu.cachedBody == reader ||
                                    (lu.currentNetworkUser && lu.currentNetworkUser.GetCurrentBody() == reader);
                        if (!owns) continue;
                        if (!p.HasAchievement(AchievementId)) p.AddAchievement(AchievementId, true);
                        p.GrantUnlockable(Def);
                        Grants++;
                        granted++;
                    }
                }
                Plugin.Log.LogInfo("ITACHI_UNLOCK tablet read by " + (reader ? reader.name : "?") + " path=" + path +
                                   " granted=" + granted + " (" + TruthOfTheUchihaAchievement.Live.Count + " locked local users)");
            } catch (Exception e) { Plugin.Log.LogWarning("ITACHI_UNLOCK grant failed " + e.Message); }
        }

        /// <summary>
        /// False for a null profile or before Build has created Def.
        /// </summary>
        public static bool Has(UserProfile p) { return p != null && Def && p.HasUnlockable(Def); }
    }

    [RegisterAchievement(ItachiUnlock.AchievementId, ItachiUnlock.UnlockableName, null, 0u, null)]
    public sealed class TruthOfTheUchihaAchievement : BaseAchievement {
        /// <summary>
        /// Instances add themselves on install and leave on uninstall. Each one carries its own
        /// localUser.
        /// </summary>
        public static readonly List<TruthOfTheUchihaAchievement> Live = new List<TruthOfTheUchihaAchievement>();

        public override void OnInstall() { base.OnInstall(); Live.Add(this); }
        public override void OnUninstall() { Live.Remove(this); base.OnUninstall(); }

        /// <summary>
        /// The body must be this local user's cached body or the current body of its network user.
        /// </summary>
        public bool Owns(CharacterBody b) {
            if (!b || localUser == null) return false;
            if (localUser.cachedBody == b) return true;
            var nu = localUser.currentNetworkUser;
            return nu && nu.GetCurrentBody() == b;
        }

        /// <summary>
        /// Counts the grant before granting.
        /// </summary>
        public void Award() { ItachiUnlock.Grants++; Grant(); }
    }
}
