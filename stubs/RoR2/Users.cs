// Stand-in for RoR2's players and profiles (game not available here): local users, their network users,
// profiles with unlocks/achievements/loadouts, and the lobby.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile
    {
        public string name = "Player";
        public readonly Loadout loadout = new Loadout();
        public event Action onLoadoutChanged;
        readonly HashSet<string> unlockables = new HashSet<string>();
        readonly List<string> achievements = new List<string>();
        SurvivorDef survivorPreference;

        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef && unlockables.Contains(unlockableDef.cachedName);
        public void GrantUnlockable(UnlockableDef unlockableDef) { if (unlockableDef) unlockables.Add(unlockableDef.cachedName); }

        public bool HasSurvivorUnlocked(SurvivorIndex survivorIndex)
        {
            SurvivorDef d = SurvivorCatalog.GetSurvivorDef(survivorIndex);
            return d && (!d.unlockableDef || HasUnlockable(d.unlockableDef));
        }

        public bool HasAchievement(string achievementName) => achievements.Contains(achievementName);

        // Like the game, this does not check for a repeat; the users holding this profile drop the installed achievement.
        public void AddAchievement(string achievementName, bool isExternal)
        {
            achievements.Add(achievementName);
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList)
                if (u.userProfile == this) u.achievementManager.Refresh();
        }

        public void SetLoadout(Loadout newLoadout)
        {
            newLoadout.Copy(loadout);
            onLoadoutChanged?.Invoke();
        }

        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        public void SetSurvivorPreference(SurvivorDef survivorDef) { survivorPreference = survivorDef; }
    }

    // Per-body skin and skill choices; a body's skill slots are its GenericSkills in component order.
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout target) { bodyLoadoutManager.Copy(target.bodyLoadoutManager); }
        public Loadout Clone() { var l = new Loadout(); Copy(l); return l; }

        public class BodyLoadoutManager
        {
            sealed class BodyLoadout { public uint skin; public uint[] skills; }
            readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

            BodyLoadout Get(BodyIndex b, bool create)
            {
                if (bodies.TryGetValue(b, out var l) || !create) return l;
                if (!BodyCatalog.GetBodyPrefab(b)) throw new ArgumentOutOfRangeException(nameof(b), "no body " + b + " in the BodyCatalog");
                return bodies[b] = new BodyLoadout { skills = new uint[BodyCatalog.GetBodyPrefabSkillSlots(b).Length] };
            }

            public uint GetSkinIndex(BodyIndex bodyIndex) => Get(bodyIndex, false)?.skin ?? 0u;

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex)
            {
                int count = Math.Max(1, BodyCatalog.GetBodySkins(bodyIndex).Length);
                if (skinIndex >= count) throw new ArgumentOutOfRangeException(nameof(skinIndex), "body " + bodyIndex + " has " + count + " skins");
                Get(bodyIndex, true).skin = skinIndex;
            }

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                var l = Get(bodyIndex, false);
                return l != null && skillSlot >= 0 && skillSlot < l.skills.Length ? l.skills[skillSlot] : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                var l = Get(bodyIndex, true);
                if (skillSlot < 0 || skillSlot >= l.skills.Length) throw new ArgumentOutOfRangeException(nameof(skillSlot), "body " + bodyIndex + " has " + l.skills.Length + " skill slots");
                var family = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex)[skillSlot].skillFamily;
                if (family && skillVariant >= family.variants.Length) throw new ArgumentOutOfRangeException(nameof(skillVariant), "slot " + skillSlot + " has " + family.variants.Length + " variants");
                l.skills[skillSlot] = skillVariant;
            }

            public void Copy(BodyLoadoutManager target)
            {
                target.bodies.Clear();
                foreach (var kv in bodies) target.bodies[kv.Key] = new BodyLoadout { skin = kv.Value.skin, skills = (uint[])kv.Value.skills.Clone() };
            }
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        internal UserAchievementManager achievementManager;

        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        // Stand-in for signing a player in on this (host) machine: the local user, its network user, and
        // its achievements installed once they are registered.
        public static LocalUser AddLocalUser(UserProfile userProfile)
        {
            var u = new LocalUser { userProfile = userProfile ?? throw new ArgumentNullException(nameof(userProfile)) };
            u.achievementManager = new UserAchievementManager(u);
            users.Add(u);
            var go = new GameObject("NetworkUser(" + userProfile.name + ")");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<NetworkIdentity>().isLocalPlayer = true;
            NetworkUser nu = go.AddComponent<NetworkUser>();
            nu.Link(u);
            u.achievementManager.Refresh();
            return u;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<NetworkUser> onLoadoutChangedGlobal;

        public LocalUser localUser { get; private set; }
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        // Set by whoever spawns this player's master (the run).
        public GameObject masterObject { get; set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        internal void Link(LocalUser u)
        {
            localUser = u;
            u.currentNetworkUser = this;
            u.userProfile.onLoadoutChanged += OnProfileLoadoutChanged;
        }

        void OnProfileLoadoutChanged() { onLoadoutChangedGlobal?.Invoke(this); }

        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            if (!survivorDef) throw new ArgumentNullException(nameof(survivorDef));
            localUser?.userProfile.SetSurvivorPreference(survivorDef);
            bodyIndexPreference = BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab);
        }

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void OnDestroy()
        {
            if (localUser == null) return;
            localUser.userProfile.onLoadoutChanged -= OnProfileLoadoutChanged;
            if (localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
        }
    }

    // The character-select lobby. EnterLobby is the stand-in for the host opening it; destroying the
    // object leaves it.
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        public static PreGameController EnterLobby()
        {
            if (instance) return instance;
            var go = new GameObject("PreGameController");
            var pgc = go.AddComponent<PreGameController>();
            instance = pgc;
            LocalUser first = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault();
            if (first != null) go.AddComponent<CharacterSelectController>().localUser = first;
            return pgc;
        }

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }

        public string nameToken;
        public Sprite icon;
        // The model the references below point into; Apply maps them onto another copy of it by path.
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];

        /// <summary>
        /// Only base skins, renderer infos and object activations are applied in this stub; the
        /// game's SkinDef also swaps meshes through its meshReplacements, which has no counterpart
        /// here.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef b in baseSkins) if (b) b.Apply(modelObject);
            if (rendererInfos.Length > 0)
            {
                var cm = modelObject.GetComponent<CharacterModel>();
                if (cm) cm.baseRendererInfos = rendererInfos.Select(r => { r.renderer = Map(r.renderer, modelObject); return r; }).ToArray();
            }
            foreach (var a in gameObjectActivations)
            {
                var t = Map(a.gameObject ? a.gameObject.transform : null, modelObject);
                if (t) t.gameObject.SetActive(a.shouldActivate);
            }
        }

        T Map<T>(T c, GameObject modelObject) where T : Component
        {
            if (!c || !rootObject || modelObject == rootObject) return c;
            var path = new List<string>();
            for (Transform t = c.transform; t && t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            Transform found = path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
            return found ? found.GetComponent<T>() : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            if (cm && cm.body) ApplySkin((int)cm.body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
