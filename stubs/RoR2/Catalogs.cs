// Stand-in for RoR2's catalogs and their defs (game not available here): plain index tables filled from the loaded content packs.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum UnlockableIndex { None = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public bool hidden;
        public Sprite achievementIcon;
        public Func<string> getHowToUnlockString = () => "???";
        public Func<string> getUnlockedString = () => "???";
        public UnlockableIndex index { get; internal set; } = UnlockableIndex.None;
    }

    // Fills every catalog from the packs, indices in pack order then asset order.
    internal static class Catalogs
    {
        internal static void Build(IReadOnlyList<ContentPack> packs)
        {
            BodyCatalog.Init(packs.SelectMany(p => p.bodyPrefabs).ToArray());
            MasterCatalog.Init(packs.SelectMany(p => p.masterPrefabs).ToArray());
            BuffCatalog.Init(packs.SelectMany(p => p.buffDefs).ToArray());
            UnlockableCatalog.Init(packs.SelectMany(p => p.unlockableDefs).ToArray());
            SurvivorCatalog.Init(packs.SelectMany(p => p.survivorDefs).ToArray());
            EntityStateCatalog.Init(packs.SelectMany(p => p.entityStateTypes));
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        static GenericSkill[][] skillSlots = new GenericSkill[0][];
        static SkinDef[][] skins = new SkinDef[0][];

        internal static void Init(GameObject[] bodies)
        {
            prefabs = bodies;
            skillSlots = new GenericSkill[bodies.Length][];
            skins = new SkinDef[bodies.Length][];
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i].GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)i;
                skillSlots[i] = bodies[i].GetComponents<GenericSkill>();
                var locator = bodies[i].GetComponent<ModelLocator>();
                var msc = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
                skins[i] = msc && msc.skins != null ? msc.skins.ToArray() : new SkinDef[0];
            }
        }

        static bool Valid(BodyIndex i) => i >= 0 && (int)i < prefabs.Length;
        public static BodyIndex FindBodyIndex(CharacterBody body) => body ? body.bodyIndex : BodyIndex.None;
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject ? FindBodyIndex(bodyObject.GetComponent<CharacterBody>()) : BodyIndex.None;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => Valid(bodyIndex) ? prefabs[(int)bodyIndex] : null;
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex bodyIndex) => Valid(bodyIndex) ? skillSlots[(int)bodyIndex] : new GenericSkill[0];
        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex) => Valid(bodyIndex) ? skins[(int)bodyIndex] : new SkinDef[0];
    }

    public static class MasterCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        internal static void Init(GameObject[] masters) { prefabs = masters; }
        public static GameObject FindMasterPrefab(string name) => prefabs.FirstOrDefault(p => p.name == name);
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = new SurvivorDef[0];
        internal static void Init(SurvivorDef[] survivors)
        {
            defs = survivors;
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
        }

        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs.OrderBy(d => d.desiredSortPosition);
        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            var d = defs.FirstOrDefault(s => s.cachedName == survivorName);
            return d ? d.survivorIndex : SurvivorIndex.None;
        }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => survivorIndex >= 0 && (int)survivorIndex < defs.Length ? defs[(int)survivorIndex] : null;
    }

    public static class BuffCatalog
    {
        static BuffDef[] defs = new BuffDef[0];
        internal static void Init(BuffDef[] buffs)
        {
            // The buff defs are stored without an index being written to them. The game's catalog
            // gives each def its buffIndex here.
            defs = buffs;
        }
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < defs.Length ? defs[(int)buffIndex] : null;
    }

    public static class UnlockableCatalog
    {
        static UnlockableDef[] defs = new UnlockableDef[0];
        internal static void Init(UnlockableDef[] unlockables)
        {
            defs = unlockables;
            for (int i = 0; i < defs.Length; i++) defs[i].index = (UnlockableIndex)i;
        }
        public static UnlockableDef GetUnlockableDef(string name) => name == null ? null : defs.FirstOrDefault(d => d.cachedName == name);
        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    public static class EntityStateCatalog
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        static bool ready;
        internal static void Init(IEnumerable<Type> types) { registered.Clear(); registered.UnionWith(types); ready = true; }

        // After the load only registered state types can be made, like the game's catalog.
        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || stateType.IsAbstract || !typeof(EntityState).IsAssignableFrom(stateType)) return null;
            if (ready && !registered.Contains(stateType))
            {
                Debug.LogError("EntityStateCatalog: state type " + stateType.FullName + " is not registered by any content pack");
                return null;
            }
            // The state is created with no further setup. The game's catalog also applies the
            // field values configured for that state type.
            return (EntityState)Activator.CreateInstance(stateType);
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public readonly List<Node> children = new List<Node>();
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name; this.isFolder = isFolder; this.parent = parent;
                parent?.children.Add(this);
            }
            public string fullName => (parent != null ? parent.fullName : "/") + name + (isFolder ? "/" : "");
        }
    }
}
