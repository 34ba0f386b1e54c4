// Stand-in for RoR2's LegacyResourcesAPI and the game's own content (game not available here): the few base-game prefabs
// the mod loads, built in code once and kept as inactive prefabs, plus the base content pack that registers them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Prefabs live under one inactive, never-unloaded holder: nothing on them wakes or ticks, and Instantiate of a
    // prefab gives an active copy at the root, as with Unity's prefab assets.
    internal static class PrefabHolder
    {
        static GameObject holder;
        internal static Transform parent
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        internal static GameObject New(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }
    }

    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // The game's loader returns its shipped assets, while here every path is rebuilt in
            // code whenever the table is empty or any stored prefab was destroyed, so objects from
            // an earlier Load are then no longer the ones returned.
            if (prefabs.Count == 0 || prefabs.Values.Any(p => !p)) BaseGamePrefabs.Build(prefabs);
            if (path == null || !prefabs.TryGetValue(path, out GameObject go))
            {
                Debug.LogWarning("LegacyResourcesAPI: nothing at " + path);
                return null;
            }
            if (go is T t) return t;
            return typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) as T : null;
        }
    }

    internal static class BaseGamePrefabs
    {
        internal static void Build(Dictionary<string, GameObject> into)
        {
            into.Clear();
            GameObject commando = Body("CommandoBody", "COMMANDO_BODY_NAME", LayerIndex.playerBody);
            // In the game the Mercenary body has its own sword skills and model, while here Body
            // gives it the same stats, capsule and pistol-named skill slots as the commando, and
            // only its name token and layer differ.
            GameObject merc = Body("MercBody", "MERC_BODY_NAME", LayerIndex.enemyBody);
            into["Prefabs/CharacterBodies/CommandoBody"] = commando;
            into["Prefabs/CharacterBodies/MercBody"] = merc;
            into["Prefabs/CharacterDisplays/CommandoDisplay"] = Display("CommandoDisplay");
            into["Prefabs/CharacterMasters/MercMonsterMaster"] = Master("MercMonsterMaster", merc);
            into["Prefabs/HuntressTrackingIndicator"] = Indicator();
            Language.SetString("en", "COMMANDO_BODY_NAME", "Commando");
            Language.SetString("en", "MERC_BODY_NAME", "Mercenary");
        }

        static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static EntityStateMachine Machine(GameObject body, string name, Type initial, Type main)
        {
            var m = body.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(initial);
            m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        // One slot with a one-variant family; the commando's own attacks are not simulated (their state idles).
        static GenericSkill Skill(GameObject body, string slot, string skill, string machine, float cooldown, int stock)
        {
            var d = ScriptableObject.CreateInstance<SkillDef>();
            d.name = d.skillName = body.name + skill;
            d.skillNameToken = (body.name + "_" + skill + "_NAME").ToUpperInvariant();
            d.skillDescriptionToken = (body.name + "_" + skill + "_DESCRIPTION").ToUpperInvariant();
            d.activationStateMachineName = machine;
            d.activationState = new SerializableEntityStateType(typeof(Idle));
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = stock;
            var f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = body.name + slot + "Family";
            f.variants = new[] { new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false) } };
            var g = body.AddComponent<GenericSkill>();
            g._skillFamily = f;
            return g;
        }

        static CharacterModel Model(GameObject parent, string name, Vector3 at)
        {
            GameObject model = Child(parent, name, at);
            var cm = model.AddComponent<CharacterModel>();
            model.AddComponent<Animator>();
            var mesh = Child(model, "Mesh", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            mesh.sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "mat" + name };
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = mesh } };
            return cm;
        }

        // Commando-like body: capsule 0.5 x 1.82 centred on the root, model base at the feet.
        static GameObject Body(string name, string nameToken, LayerIndex layer)
        {
            GameObject b = PrefabHolder.New(name);
            b.layer = layer.intVal;
            b.AddComponent<NetworkIdentity>().localPlayerAuthority = true;
            var capsule = b.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f; capsule.height = 1.82f;
            var rb = b.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.mass = 100f;
            b.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            var direction = b.AddComponent<CharacterDirection>();
            var motor = b.AddComponent<CharacterMotor>();
            motor.mass = 100f; motor.airControl = 0.25f;
            b.AddComponent<InputBankTest>();
            var cb = b.AddComponent<CharacterBody>();
            cb.baseNameToken = nameToken;
            cb.baseMaxHealth = 110f; cb.levelMaxHealth = 33f;
            cb.baseRegen = 1f; cb.levelRegen = 0.2f;
            cb.baseMoveSpeed = 7f; cb.baseAcceleration = 80f;
            cb.baseJumpPower = 15f; cb.baseJumpCount = 1;
            cb.baseDamage = 12f; cb.levelDamage = 2.4f;
            cb.baseAttackSpeed = 1f; cb.baseCrit = 1f;
            cb.sprintingSpeedMultiplier = 1.45f;
            cb.aimOriginTransform = Child(b, "AimOrigin", new Vector3(0f, 0.5f, 0f)).transform;
            b.AddComponent<TeamComponent>();
            var health = b.AddComponent<HealthComponent>();

            EntityStateMachine bodyMachine = Machine(b, "Body", typeof(SpawnTeleporterState), typeof(GenericCharacterMain));
            EntityStateMachine weapon = Machine(b, "Weapon", typeof(Idle), typeof(Idle));
            b.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weapon };
            var skills = b.AddComponent<SkillLocator>();
            skills.primary = Skill(b, "Primary", "FirePistol", "Weapon", 0f, 1);
            skills.secondary = Skill(b, "Secondary", "FireFMJ", "Weapon", 3f, 1);
            skills.utility = Skill(b, "Utility", "Roll", "Body", 4f, 1);
            skills.special = Skill(b, "Special", "Barrage", "Weapon", 9f, 1);
            var death = b.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            var hurt = b.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weapon };

            GameObject modelBase = Child(b, "ModelBase", new Vector3(0f, -0.91f, 0f));
            CharacterModel cm = Model(modelBase, "mdl" + name, Vector3.zero);
            GameObject model = cm.gameObject;
            cm.body = cb;
            direction.targetTransform = modelBase.transform;
            model.AddComponent<FootstepHandler>();
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default"; skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model; skin.rendererInfos = cm.baseRendererInfos;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };

            var group = model.AddComponent<HurtBoxGroup>();
            GameObject hbo = Child(model, "MainHurtBox", new Vector3(0f, 0.91f, 0f));
            hbo.layer = LayerIndex.entityPrecise.intVal;
            var hbc = hbo.AddComponent<CapsuleCollider>();
            hbc.radius = 0.5f; hbc.height = 1.82f;
            var hb = hbo.AddComponent<HurtBox>();
            hb.healthComponent = health; hb.hurtBoxGroup = group; hb.isBullseye = true; hb.indexInGroup = 0;
            group.hurtBoxes = new[] { hb }; group.mainHurtBox = hb;

            var locator = b.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            return b;
        }

        static GameObject Display(string name)
        {
            GameObject d = PrefabHolder.New(name);
            Model(d, "mdlCommandoDualies", Vector3.zero);
            return d;
        }

        static GameObject Master(string name, GameObject body)
        {
            GameObject m = PrefabHolder.New(name);
            m.AddComponent<NetworkIdentity>();
            var master = m.AddComponent<CharacterMaster>();
            master.bodyPrefab = body;
            master.teamIndex = TeamIndex.Monster;
            m.AddComponent<BaseAI>();
            var swing = m.AddComponent<AISkillDriver>();
            swing.skillSlot = SkillSlot.Primary; swing.maxDistance = 6f;
            var chase = m.AddComponent<AISkillDriver>();
            chase.minDistance = 6f;
            return m;
        }

        static GameObject Indicator()
        {
            GameObject i = PrefabHolder.New("HuntressTrackingIndicator");
            GameObject holder = Child(i, "Holder", Vector3.zero);
            Child(holder, "Outer", Vector3.zero).AddComponent<SpriteRenderer>().color = new Color(0.35f, 0.9f, 1f, 1f);
            Child(holder, "Inner", Vector3.zero).AddComponent<SpriteRenderer>().color = new Color(0.35f, 0.9f, 1f, 0.5f);
            return i;
        }
    }

    // The game's own content pack, loaded before any mod's: the base bodies, master, Commando survivor,
    // their skills, the buffs src uses and the game's entity states. The static defs are set when it loads.
    public sealed class RoR2Content : IContentPackProvider
    {
        public static class Buffs
        {
            public static BuffDef Slow50;
        }

        readonly ContentPack pack = new ContentPack();
        public string identifier => "RoR2.BaseContent";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;
            GameObject[] bodies = { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody") };
            pack.bodyPrefabs.Add(bodies);
            pack.masterPrefabs.Add(new[] { LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster") });
            GenericSkill[] slots = bodies.SelectMany(b => b.GetComponents<GenericSkill>()).ToArray();
            pack.skillFamilies.Add(slots.Select(s => s.skillFamily).ToArray());
            pack.skillDefs.Add(slots.SelectMany(s => s.skillFamily.variants).Select(v => v.skillDef).ToArray());
            var commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.name = commando.cachedName = "Commando";
            commando.bodyPrefab = bodies[0];
            commando.displayPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay");
            commando.displayNameToken = "COMMANDO_BODY_NAME";
            commando.desiredSortPosition = 1f;
            pack.survivorDefs.Add(new[] { commando });
            Buffs.Slow50 = ScriptableObject.CreateInstance<BuffDef>();
            Buffs.Slow50.name = "bdSlow50";
            Buffs.Slow50.isDebuff = true;
            Buffs.Slow50.buffColor = new Color(0.66f, 0.66f, 0.66f);
            pack.buffDefs.Add(new[] { Buffs.Slow50 });
            pack.entityStateTypes.Add(typeof(EntityState).Assembly.GetTypes()
                .Where(t => typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract && t.Namespace != null && t.Namespace.StartsWith("EntityStates")).ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
}
