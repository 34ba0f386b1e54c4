/*
 * Plugin entry point that builds an Itachi survivor and hands it to the game's content system.
 * Awake binds config, loads media, sound, input and wall-run hooks, and then calls Build. Build
 * clones stock Commando body and display prefabs and the Merc master, applies tuning values, swaps
 * in custom states and builds the survivor definition. Provider copies these static fields and
 * lists into a ContentPack when the game collects content, so they must be filled by then. Event
 * hooks for damage notifications, stat calculation and post-load logging are attached at the end
 * of Awake.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace ItachiMod {
/// <summary>
/// NetworkCompatibility requires every player to run this mod with the same version.
/// </summary>
[BepInDependency("com.bepis.r2api.prefab")]
[BepInDependency("com.bepis.r2api.language")]
[BepInDependency("com.bepis.r2api.recalculatestats")]
[BepInDependency("com.bepis.r2api.sound")]
[BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
[BepInPlugin(Id, "Itachi", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the BepInEx plugin ID and as the content pack identifier.
    /// </summary>
    public const string Id = "garvedex.Itachi";
    public const string Version = "1.0.0";
    public static Plugin Instance;
    public static ManualLogSource Log;
    public static GameObject Body, Display, Master;
    public static SurvivorDef Survivor;
    /// <summary>
    /// These lists are read only when the content pack loads, as arrays copied at that moment.
    /// </summary>
    public static readonly List<SkillDef> Skills = new List<SkillDef>();
    public static readonly List<SkillFamily> Families = new List<SkillFamily>();
    public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
    public static readonly List<BuffDef> Buffs = new List<BuffDef>();
    /// <summary>
    /// Handed unchanged to the content pack's entityStateTypes, so a new state class needs an entry
    /// here to be registered with it.
    /// </summary>
    public static readonly System.Type[] StateTypes = {
        typeof(ItachiMain), typeof(ItachiDeath), typeof(NotBuiltYet), typeof(UchihaExecution),
        typeof(PhoenixFlower), typeof(Tsukuyomi), typeof(TsukuyomiHeld), typeof(CrowPlace), typeof(CrowSwap),
        typeof(CrowDecoyMain), typeof(CrowDecoyDeath), typeof(EphemeralCast), typeof(IllusionIdle), typeof(AmaterasuCast)
    };

    void Awake() {
        Instance = this; Log = Logger;
        // Must come before Build, because Build reads the Tuning values bound here.
        Tuning.Bind(Config);
        // Build calls Media.Icon for the portrait, so media must already be loaded.
        Media.Load();
        Snd.Init();
        Inputs.Install();
        WallRun.Install();
        gameObject.AddComponent<ItachiSelectionVoice>();
        Build();
        // The provider only copies what Build has already produced, which is why Build runs first.
        ContentManager.collectContentPackProviders += addProvider => addProvider(new Provider());
        RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
        GlobalEventManager.onClientDamageNotified += Nightmare.OnDamageNotified;
        GlobalEventManager.onClientDamageNotified += CrowDecoy.OnDamageNotified;
        GlobalEventManager.onClientDamageNotified += Lines.OnDamageNotified;
        Logger.LogInfo($"ITACHI_BUILD {Version} path={Info.Location}");
        // Runs after catalogs load, so body, survivor and skin lookups in the log line resolve.
        RoR2Application.onLoad += CharVisual.InstallRules;
        RoR2Application.onLoad += () => Logger.LogInfo("ITACHI_READY body=" + BodyCatalog.FindBodyIndex(Body) +
            " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Itachi") +
            " skins=" + (CharVisual.SharedSkins != null ? CharVisual.SharedSkins.Length : 0));
    }

    /// <summary>
    /// Registers the tokens that the body and SurvivorDef refer to by name.
    /// </summary>
    static void Tokens() {
        LanguageAPI.Add("ITACHI_NAME", "Itachi Uchiha");
        LanguageAPI.Add("ITACHI_SUBTITLE", "The Master of Illusions");
        LanguageAPI.Add("ITACHI_DESCRIPTION", "Itachi Uchiha fights with precision, speed and deception. He is always one step ahead." +
            "<color=#CCD3E0>" +
            "\n\n< ! > Uchiha Execution: a straight strike, a front kick, a diving lunge as a crow clone appears at the enemy, and a leaping kick with a second clone from another side. Nothing teleports." +
            "\n\n< ! > Fire Style: Phoenix Flower Jutsu: curving flames that hide shuriken." +
            "\n\n< ! > Explosive Crow Clone (Shift): a decoy far away. Press again to trade places; the false body explodes." +
            "\n\n< ! > Tsukuyomi (C) and Amaterasu (R) take what you look at. Ephemeral (X) catches every enemy watching you." +
            "\n\n< ! > Deceived enemies take a guaranteed critical strike from your next strike, kick or Phoenix Flower.</color>");
        LanguageAPI.Add("ITACHI_OUTRO", "..and so he left, carrying the truth of the Uchiha alone.");
        LanguageAPI.Add("ITACHI_FAIL", "..and so he vanished, like an illusion.");
        LanguageAPI.Add("ITACHI_SKIN_AKATSUKI", "Akatsuki");
        LanguageAPI.Add("ITACHI_SKIN_CASUAL", "Casual");
    }

    /// <summary>
    /// Effect and deception preparation runs before the body is cloned, and CharVisual and
    /// SkillSetup then work on the cloned body.
    /// </summary>
    static void Build() {
        Tokens();
        Fx.Prepare();
        ItachiFx.Prepare();
        Deception.Build();
        Deception.Prepare();
        AmaFx.Prepare();
        Deception.InstallMarks();

        Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "ItachiBody");
        var cb = Body.GetComponent<CharacterBody>();
        cb.baseNameToken = "ITACHI_NAME"; cb.subtitleNameToken = "ITACHI_SUBTITLE";
        // Per-level growth is a fraction of the base: health gains 30% and damage 20%. For
        // example, a BaseHealth of 110 adds 33 per level.
        cb.baseMaxHealth = Tuning.BaseHealth.Value; cb.levelMaxHealth = Tuning.BaseHealth.Value * .3f;
        cb.baseDamage = Tuning.BaseDamage.Value; cb.levelDamage = Tuning.BaseDamage.Value * .2f;
        cb.baseArmor = Tuning.BaseArmor.Value;
        cb.baseRegen = 1f; cb.levelRegen = .2f;
        cb.baseMoveSpeed = Tuning.MoveSpeed.Value;
        cb.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
        cb.baseAcceleration = Tuning.Acceleration.Value;
        cb.baseJumpPower = Tuning.JumpPower.Value;
        // Keeps at least one jump even when the config gives 0 or a negative value.
        cb.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
        cb.bodyColor = new Color(0.62f, 0.1f, 0.12f);
        cb.portraitIcon = Media.Icon("portrait").texture;
        Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;
        // Only the state machine named "Body" gets ItachiMain as its main state. Others keep
        // theirs.
        foreach (var esm in Body.GetComponents<EntityStateMachine>())
            if (esm.customName == "Body") esm.mainStateType = new SerializableEntityStateType(typeof(ItachiMain));
        Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(ItachiDeath));
        Body.AddComponent<WallRun>();
        Body.AddComponent<ItachiRemoteMotion>();
        CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);
        SkillSetup.Build(Body);
        CrowBlastFx.Build();
        CrowDecoy.Build(Body);
        IllusionLure.Build();

        // The final false argument keeps this lobby display prefab from being registered for
        // networking.
        Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "ItachiDisplay", false);
        var model = Display.GetComponentInChildren<CharacterModel>(true);
        CharVisual.Build(model ? model.gameObject : Display, true);
        // Animators are disabled and their controllers cleared on the display model.
        foreach (var a in Display.GetComponentsInChildren<Animator>(true)) { a.enabled = false; a.runtimeAnimatorController = null; }
        // Sound components are matched by type name and destroyed, so their types are never
        // referenced directly.
        foreach (var c in Display.GetComponentsInChildren<Component>(true))
            if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent")) Object.DestroyImmediate(c);

        Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        Survivor.name = "ItachiSurvivor"; Survivor.cachedName = "Itachi";
        Survivor.bodyPrefab = Body; Survivor.displayPrefab = Display;
        Survivor.displayNameToken = "ITACHI_NAME"; Survivor.descriptionToken = "ITACHI_DESCRIPTION";
        Survivor.outroFlavorToken = "ITACHI_OUTRO"; Survivor.mainEndingEscapeFailureFlavorToken = "ITACHI_FAIL";
        Survivor.primaryColor = cb.bodyColor;
        // Determines where this survivor is placed in the survivor sort order.
        Survivor.desiredSortPosition = 113f;
        ItachiUnlock.Build(Survivor);

        // A monster master cloned from Merc and pointed at this body.
        Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"), "ItachiMonsterMaster");
        Master.GetComponent<CharacterMaster>().bodyPrefab = Body;
    }

    sealed class Provider : IContentPackProvider
    {
        readonly ContentPack pack = new ContentPack();
        public string identifier => Id;
        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
            // The identifier setter is non-public, so reflection with GetSetMethod(true) is used
            // to set it.
            typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
            // Where(x => x) uses Unity's truth test to drop null or destroyed prefabs, so a
            // missing decoy or lure prefab is simply left out.
            pack.bodyPrefabs.Add(new[] { Body, CrowDecoy.Prefab, IllusionLure.Prefab }.Where(x => x).ToArray());
            // The unlockable is added only when ItachiUnlock produced a definition.
            if (ItachiUnlock.Def) pack.unlockableDefs.Add(new[] { ItachiUnlock.Def });
            pack.survivorDefs.Add(new[] { Survivor });
            pack.masterPrefabs.Add(new[] { Master });
            pack.skillDefs.Add(Skills.ToArray());
            pack.skillFamilies.Add(Families.ToArray());
            pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
            pack.buffDefs.Add(Buffs.ToArray());
            pack.effectDefs.Add(Fx.Effects.ToArray());
            pack.entityStateTypes.Add(StateTypes);
            args.ReportProgress(1f);
            yield break;
        }
        /// <summary>
        /// Copies the pack filled in LoadStaticContentAsync into the game's output pack.
        /// </summary>
        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }
}
}
