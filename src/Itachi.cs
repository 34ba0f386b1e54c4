/*
 * Runs a playable character's lobby voice, skill setup, jump override, combo slow and Tsukuyomi
 * targeting. In the pre-game lobby, a polling component plays one select voice line per change of
 * each local player's body, voice language or kid skin. SkillSetup builds each skill def and a
 * one-variant family per slot, and adds a separate "Crow" state machine and two extra slots to the
 * body. ComboSlow stores a fixed-time deadline that a stat hook turns into a move-speed reduction.
 * TsukuyomiTracker picks a target on the authority, TsukuyomiSkillDef allows the skill only while
 * that target lives, and the Tsukuyomi state sends the victim and a seed to peers.
 */
using BepInEx;
using EntityStates;
using EntityStates.Bandit2;
using ExtraSkillSlots;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    // Plays the character-select voice line that matches the local player's body, voice language and skin.
    public sealed class ItachiSelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Holds the object the current line is posted on; it is destroyed 4 s after creation or
        /// when Stop runs.
        /// </summary>
        GameObject emitter;
        /// <summary>
        /// Wwise playing id from PostEvent; 0 means there is nothing to stop.
        /// </summary>
        uint playing;
        /// <summary>
        /// Next poll time in unscaled time, so polling runs every 0.1 s even when the time scale is
        /// 0.
        /// </summary>
        float nextPoll;
        public static int Plays;
        public static string LastEvent;
        /// <summary>
        /// Last packed key per local user, so a line plays only when that user's body, language or
        /// kid flag changes.
        /// </summary>
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        void Update()
        {
            if (!PreGameController.instance)
            {
                // Leaving the lobby forgets all choices, so returning to it plays the line again.
                if (choices.Count > 0) choices.Clear();
                Stop();
                return;
            }
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            BodyIndex mine = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (NetworkUser u in NetworkUser.readOnlyInstancesList)
            {
                if (!u || !u.isLocalPlayer) continue;
                BodyIndex picked = u.bodyIndexPreference;
                // Japanese and skin 0 are the fallback when the profile is missing, another body
                // is picked, or the loadout lookup throws (the catch swallows it).
                VoiceLoadout.Lang lang = VoiceLoadout.Lang.Japanese;
                int skin = 0;
                try
                {
                    UserProfile p = u.localUser != null ? u.localUser.userProfile : null;
                    if (p != null && picked == mine)
                    {
                        lang = VoiceLoadout.Get(p.loadout, picked);
                        skin = (int)p.loadout.bodyLoadoutManager.GetSkinIndex(picked);
                    }
                }
                catch { }
                // The skin index is bounds-checked against SkinOrder; an out-of-range index falls
                // back to entry 0 before IsKid judges it.
                int[] order = CharVisual.SkinOrder;
                bool kid = CharVisual.IsKid(skin >= 0 && skin < order.Length ? order[skin] : 0);
                // Packs body, language and kid flag into one int, e.g. body 5, lang 1, kid true
                // gives ((5*2+1)*2+1) = 23.
                int key = ((int)picked * 2 + (int)lang) * 2 + (kid ? 1 : 0);
                if (choices.TryGetValue(u, out int last) && last == key) continue;
                // The key is stored and any current line stopped before the body check, so picking
                // another body silences the line and plays nothing new.
                choices[u] = key;
                Stop();
                if (picked != mine) continue;
                // English uses the "VE_" event prefix and any other language "V_"; kid skins use
                // the SelectKid event.
                string ev = "Play_Itachi_" + (lang == VoiceLoadout.Lang.English ? "VE_" : "V_") + (kid ? "SelectKid" : "Select");
                LastEvent = ev;
                Camera cam = Camera.main;
                emitter = new GameObject("Itachi selection voice");
                // Placed one unit in front of the main camera; with no camera it stays at the
                // world origin.
                if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                emitter.AddComponent<AkGameObj>();
                playing = AkSoundEngine.PostEvent(ev, emitter);
                Plays++;
                // The emitter is removed after 4 s whatever the clip length, so it does not
                // accumulate.
                Destroy(emitter, 4f);
                Plugin.Log.LogInfo("ITACHI_SELECT_VOICE lang=" + lang + " kid=" + kid + " event=" + ev + " id=" + playing + " plays=" + Plays);
            }
        }
        void Stop()
        {
            // Stops the line with an 80 ms fade.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            // The emitter is destroyed 0.1 s later, just after the 80 ms fade ends.
            if (emitter) Destroy(emitter, 0.1f);
            emitter = null;
        }
        void OnDestroy() { Stop(); }
    }

    // Builds the skill defs, families and extra slots for the body.
    public static class SkillSetup
    {
        /// <summary>
        /// Set only by Build; they are null until Build has run on the body.
        /// </summary>
        public static SkillDef Execution;
        public static SkillDef Phoenix;
        public static SkillDef CrowClone;
        public static SkillDef Tsukuyomi;
        public static SkillDef Ephemeral;
        public static SkillDef Amaterasu;

        /// <summary>
        /// Creates a single-stock def with shared defaults, e.g. key "m1" gives name "Itachi_m1"
        /// and tokens "ITACHI_SKILL_M1" and "ITACHI_SKILL_M1_DESC". It registers both strings and
        /// adds the def to Plugin.Skills; callers then override fields on the returned def.
        /// </summary>
        static T Make<T>(string key, string title, string description, Type state, string machine, float cooldown, string icon) where T : SkillDef
        {
            T d = ScriptableObject.CreateInstance<T>();
            d.name = d.skillName = "Itachi_" + key;
            d.skillNameToken = "ITACHI_SKILL_" + key.ToUpperInvariant();
            d.skillDescriptionToken = d.skillNameToken + "_DESC";
            d.icon = Media.Icon(icon);
            d.activationState = new SerializableEntityStateType(state);
            d.activationStateMachineName = machine;
            d.baseRechargeInterval = cooldown;
            d.baseMaxStock = 1;
            d.rechargeStock = 1;
            d.requiredStock = 1;
            d.stockToConsume = 1;
            d.fullRestockOnAssign = false;
            d.resetCooldownTimerOnUse = false;
            d.beginSkillCooldownOnSkillEnd = false;
            d.isCombatSkill = true;
            d.mustKeyPress = false;
            d.interruptPriority = InterruptPriority.Skill;
            d.cancelSprintingOnActivation = true;
            d.canceledFromSprinting = false;
            LanguageAPI.Add(d.skillNameToken, title);
            LanguageAPI.Add(d.skillDescriptionToken, description);
            Plugin.Skills.Add(d);
            return d;
        }

        public static void Build(GameObject body)
        {
            Execution = Make<HandsSkillDef>("m1", "Uchiha Execution",
                "Strike, kick and burst crows into your foes for <style=cIsDamage>" + Pct(Tuning.M1Hit1.Value) + "-" + Pct(Tuning.M1Hit4.Value) + "</style> damage.",
                typeof(UchihaExecution), "Weapon", 0f, "m1_execution");
            // With zero stock required and consumed, the primary never waits on charges; Any
            // priority lets other states cut it.
            Execution.stockToConsume = 0;
            Execution.requiredStock = 0;
            Execution.interruptPriority = InterruptPriority.Any;
            Execution.cancelSprintingOnActivation = true;

            Phoenix = Make<SkillDef>("m2", "Fire Style: Phoenix Flower Jutsu",
                "Launch " + Tuning.M2Flames.Value + " guided flames for <style=cIsDamage>" + Pct(Tuning.M2FlameDamage.Value) + "</style> each, hiding shuriken for <style=cIsDamage>" + Pct(Tuning.M2ShurikenDamage.Value) + "</style>.",
                typeof(PhoenixFlower), "Weapon", Tuning.M2Cooldown.Value, "m2_phoenix");
            // Charges are clamped to at least 1, so a config of 0 or less still gives one usable
            // charge.
            Phoenix.baseMaxStock = Mathf.Max(1, Tuning.M2Charges.Value);
            Phoenix.mustKeyPress = false;
            Phoenix.interruptPriority = InterruptPriority.Skill;
            Phoenix.cancelSprintingOnActivation = true;

            // The utility runs on its own "Crow" machine, so placing or swapping can overlap a
            // state on the Weapon machine; the machine must exist before the def that names it is
            // used.
            AddMachine(body, "Crow");
            CrowClone = Make<CrowCloneSkillDef>("shift", "Explosive Crow Clone",
                "Place a <style=cIsUtility>decoy</style> up to " + Tuning.CloneRange.Value.ToString("0") + " m away. <style=cIsUtility>Reactivate to swap places</style>; it explodes for <style=cIsDamage>" + Pct(Tuning.CloneDamage.Value) + "</style>.",
                typeof(CrowPlace), "Crow", Tuning.CloneCooldown.Value, "shift_crowclone");
            ((CrowCloneSkillDef)CrowClone).swapIcon = Media.Icon("shift_crowclone_swap");
            // A key press is needed per activation, so holding the key does not place and then
            // swap at once.
            CrowClone.mustKeyPress = true;
            CrowClone.isCombatSkill = false;
            CrowClone.cancelSprintingOnActivation = false;
            CrowClone.interruptPriority = InterruptPriority.Skill;

            Amaterasu = Make<AmaterasuSkillDef>("r", "Amaterasu",
                "Ignite what you look at with black flames for <style=cIsDamage>" + Pct(Tuning.AmaIgnite.Value) + "</style>, then burning for <style=cIsDamage>" + Pct(Tuning.AmaBurn.Value) + "</style> per second " +
                (Tuning.AmaDuration.Value > 0f ? "for " + Tuning.AmaDuration.Value.ToString("0") + " s" : "until the target dies") +
                " <style=cStack>(bosses " + Tuning.AmaBossDuration.Value.ToString("0") + " s)</style>.",
                typeof(AmaterasuCast), "Weapon", Tuning.AmaCooldown.Value, "r_amaterasu");
            // Amaterasu's text says "until the target dies" when the configured duration is 0 or
            // less.
            Amaterasu.mustKeyPress = true;
            Amaterasu.interruptPriority = InterruptPriority.Skill;
            Amaterasu.cancelSprintingOnActivation = false;

            Ephemeral = Make<EphemeralSkillDef>("x", "Ephemeral",
                "Enemies <style=cIsUtility>watching you</style> attack false Itachis, then crow shuriken strike them for <style=cIsDamage>" + Pct(Tuning.EphDamage.Value) + "</style>. <style=cIsUtility>Deceives</style>.",
                typeof(EphemeralCast), "Weapon", Tuning.EphCooldown.Value, "x_ephemeral");
            Ephemeral.mustKeyPress = true;
            Ephemeral.interruptPriority = InterruptPriority.Skill;
            Ephemeral.cancelSprintingOnActivation = false;

            // The total is stab damage times the stab count plus final stab plus break, e.g. 3
            // stabs at 0.5 + 1 + 2 = 4.5, shown as "450%".
            Tsukuyomi = Make<TsukuyomiSkillDef>("c", "Tsukuyomi",
                "Trap <style=cIsUtility>one enemy</style> you look at in a nightmare of sword strikes for <style=cIsDamage>" + Pct(Tuning.TskStab.Value * Tsk.Stabs.Length + Tuning.TskFinalStab.Value + Tuning.TskBreak.Value) + "</style> total.",
                typeof(Tsukuyomi), "Weapon", Tuning.TskCooldown.Value, "c_tsukuyomi");
            Tsukuyomi.mustKeyPress = true;
            Tsukuyomi.interruptPriority = InterruptPriority.Skill;
            Tsukuyomi.cancelSprintingOnActivation = false;
            // TsukuyomiSkillDef reads this tracker from the same object when the skill is
            // assigned, and uses it to gate activation.
            body.AddComponent<TsukuyomiTracker>();

            SkillLocator loc = body.GetComponent<SkillLocator>();
            // The passive is shown only as a name, description and icon here; it has no state of
            // its own.
            loc.passiveSkill.enabled = true;
            loc.passiveSkill.skillNameToken = "ITACHI_PASSIVE";
            loc.passiveSkill.skillDescriptionToken = "ITACHI_PASSIVE_DESC";
            loc.passiveSkill.icon = Media.Icon("passive_deception");
            LanguageAPI.Add("ITACHI_PASSIVE", "Master of Deception");
            LanguageAPI.Add("ITACHI_PASSIVE_DESC", "Your illusions <style=cIsUtility>Deceive</style> enemies. Your next M1 or M2 hit on one is a <style=cIsDamage>critical strike</style> for <style=cIsDamage>+" + Pct(Tuning.DeceiveBonus.Value) + "</style> damage.");
            Assign(loc.primary, Execution, "Primary");
            Assign(loc.secondary, Phoenix, "Secondary");
            Assign(loc.utility, CrowClone, "Utility");
            Assign(loc.special, Amaterasu, "Special");

            // Two new GenericSkill components become the extra slots; their skillName values tell
            // them apart on the body.
            ExtraSkillLocator extra = body.AddComponent<ExtraSkillLocator>();
            extra.extraFirst = body.AddComponent<GenericSkill>();
            extra.extraSecond = body.AddComponent<GenericSkill>();
            extra.extraFirst.skillName = "ItachiEphemeral";
            extra.extraSecond.skillName = "ItachiTsukuyomi";
            Assign(extra.extraFirst, Ephemeral, "Ephemeral");
            Assign(extra.extraSecond, Tsukuyomi, "Tsukuyomi");

            // Families and defs that VoiceLoadout creates go into the same plugin lists as the
            // skill ones.
            VoiceLoadout.Register(body, "ITACHI", Media.Icon("voice_jp"), Media.Icon("voice_en"),
                f => { Plugin.Families.Add(f); },
                d => { Plugin.Skills.Add(d); });
        }

        /// <summary>
        /// Formats a fraction as a whole percent, e.g. 2.5 gives "250%".
        /// </summary>
        static string Pct(float v) { return (v * 100f).ToString("0") + "%"; }

        /// <summary>
        /// Adds a machine that starts and idles in Idle. Reflection appends it to the network
        /// machine's private array so its states replicate; it is also appended to the death and
        /// hurt idle lists, so those components idle it too. Without a network component only a
        /// warning is logged.
        /// </summary>
        static void AddMachine(GameObject body, string name)
        {
            EntityStateMachine m = body.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            m.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            NetworkStateMachine net = body.GetComponent<NetworkStateMachine>();
            FieldInfo field = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (net && field != null)
            {
                // A null array is treated as empty before the new machine is appended.
                var list = new List<EntityStateMachine>((EntityStateMachine[])field.GetValue(net) ?? new EntityStateMachine[0]) { m };
                field.SetValue(net, list.ToArray());
            }
            else Plugin.Log.LogWarning("ITACHI_SKILLS no NetworkStateMachine for " + name);
            CharacterDeathBehavior death = body.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                var list = new List<EntityStateMachine>(death.idleStateMachine ?? new EntityStateMachine[0]) { m };
                death.idleStateMachine = list.ToArray();
            }
            SetStateOnHurt hurt = body.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                var list = new List<EntityStateMachine>(hurt.idleStateMachine ?? new EntityStateMachine[0]) { m };
                hurt.idleStateMachine = list.ToArray();
            }
        }

        /// <summary>
        /// Wraps one def in a one-variant family and writes it into the slot's private _skillFamily
        /// field, since the slot reads its skill from that field.
        /// </summary>
        static void Assign(GenericSkill s, SkillDef d, string slot)
        {
            SkillFamily f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = "ItachiFamily" + slot;
            // The viewable node is named after the skill name and is not marked as a directory.
            f.variants = new[] { new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillName, false, null) } };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, f);
            Plugin.Families.Add(f);
        }
    }

    // Main state that leaves the jump to the wall run while it owns it.
    public sealed class ItachiMain : GenericCharacterMain
    {
        /// <summary>
        /// When the wall run owns the jump, the input is consumed and the base jump is skipped, so
        /// one press does not also make a normal jump.
        /// </summary>
        public override void ProcessJump()
        {
            WallRun w = GetComponent<WallRun>();
            if (w && w.OwnsJump())
            {
                jumpInputReceived = false;
                return;
            }
            base.ProcessJump();
        }
    }

    internal static class Aim
    {
        /// <summary>
        /// Drops the vertical part and normalizes; a near-vertical or zero vector (squared length
        /// 0.0001 or less), e.g. (0,5,0), returns world forward.
        /// </summary>
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }
    }

    // Temporary movement slow; until is in fixedTime.
    public sealed class ComboSlow : MonoBehaviour
    {
        /// <summary>
        /// Fixed-time deadline; 0 means no slow.
        /// </summary>
        public float until;
        /// <summary>
        /// Adds the component on first use. A zero or negative duration clears the slow, and a
        /// deadline within 0.0001 of the stored one returns early so stats are not dirtied on every
        /// call.
        /// </summary>
        public static void Set(CharacterBody b, float secondsFromNow)
        {
            if (!b) return;
            ComboSlow c = b.GetComponent<ComboSlow>() ?? b.gameObject.AddComponent<ComboSlow>();
            float want = secondsFromNow > 0 ? Time.fixedTime + secondsFromNow : 0;
            if (Mathf.Abs(want - c.until) < 0.0001f) return;
            c.until = want;
            b.MarkAllStatsDirty();
        }
        public static bool Active(CharacterBody b)
        {
            ComboSlow c = b ? b.GetComponent<ComboSlow>() : null;
            // Both a cleared (0) and a passed deadline count as inactive.
            return c && c.until > 0 && Time.fixedTime < c.until;
        }
        void FixedUpdate()
        {
            // Recompute stats when the window lapses so the player actually speeds back up.
            if (until <= 0 || Time.fixedTime < until) return;
            until = 0;
            var b = GetComponent<CharacterBody>();
            if (b) b.MarkAllStatsDirty();
        }
        /// <summary>
        /// Stat hook: the move fraction is clamped to 0.05..1 and defaults to 0.8 when the config
        /// is null. It adds 1/f - 1 to the reduction, e.g. f 0.8 adds 0.25, so this slow alone
        /// divides speed by 1.25, which is 80%.
        /// </summary>
        public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b) return;
            ComboSlow c = b.GetComponent<ComboSlow>();
            if (!c || c.until <= 0 || Time.fixedTime >= c.until) return;
            float f = Mathf.Clamp(Tuning.M1MoveFraction?.Value ?? 0.8f, 0.05f, 1f);
            args.moveSpeedReductionMultAdd += (1f / f) - 1f;
        }
    }

    // Placeholder for a skill that is not built yet: plays a short generic pose and a sound and logs; it does nothing else.
    public sealed class NotBuiltYet : BaseSkillState
    {
        const float Duration = 0.45f;
        Gesture gest;
        public override void OnEnter()
        {
            base.OnEnter();
            var v = CharVisual.Find(characterBody);
            // The gesture plays only when the visual and its "skla_s" clip exist; otherwise gest
            // stays null and OnExit ends nothing.
            if (v && v.Anim && v.Anim["skla_s"])
            {
                // Frames 4 to 16 of the clip play over the 0.45 s state duration.
                gest = new Gesture { clip = "skla_s", startF = 4, endF = 16, playSeconds = Duration, duration = 0.6f, fadeIn = 0.08f, fadeOut = 0.15f };
                v.PlayGesture(gest, 0.08f);
            }
            Snd.Sfx("Karasu", gameObject);
            // Logs the def and slot names, with "?" when the activating slot or its def is
            // missing.
            Plugin.Log.LogInfo("ITACHI_PLACEHOLDER skill=" + (activatorSkillSlot && activatorSkillSlot.skillDef ? activatorSkillSlot.skillDef.skillName : "?") +
                " slot=" + (activatorSkillSlot ? activatorSkillSlot.skillName : "?"));
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other peers follow through the state machine.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v && gest != null) v.EndGesture(gest, 0.15f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    // Authority-side target search for Tsukuyomi; shows a red indicator on the target while the skill has stock.
    public sealed class TsukuyomiTracker : MonoBehaviour
    {
        CharacterBody body;
        InputBankTest input;
        Indicator indicator;
        HurtBox target;
        float timer;
        GenericSkill slot;
        static GameObject indicatorPrefab;
        /// <summary>
        /// Static switch for all trackers; off by default, and it only affects the indicator, not
        /// targeting.
        /// </summary>
        public static bool ShowIndicator;
        /// <summary>
        /// A stored hurtbox whose health component is gone or dead reads as no target.
        /// </summary>
        public HurtBox Target { get { return target && target.healthComponent && target.healthComponent.alive ? target : null; } }
        public bool HasTarget { get { return Target; } }
        void Start()
        {
            body = GetComponent<CharacterBody>();
            input = GetComponent<InputBankTest>();
            ExtraSkillLocator loc = GetComponent<ExtraSkillLocator>();
            slot = loc ? loc.extraSecond : null;
            // The red indicator prefab is cloned once from the tracking indicator and shared by
            // all trackers; each sprite turns red but keeps its alpha.
            if (!indicatorPrefab)
            {
                GameObject hunt = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                if (hunt)
                {
                    indicatorPrefab = PrefabAPI.InstantiateClone(hunt, "ItachiTsukuyomiIndicator", false);
                    SpriteRenderer[] rs = indicatorPrefab.GetComponentsInChildren<SpriteRenderer>(true);
                    for (int i = 0; i < rs.Length; i++) rs[i].color = new Color(0.95f, 0.08f, 0.08f, rs[i].color.a);
                }
            }
            if (indicatorPrefab) indicator = new Indicator(gameObject, indicatorPrefab);
        }
        void FixedUpdate()
        {
            // Off-authority, the tracker hides the indicator and never searches, so Target is
            // meaningful only on the authority.
            if (!body || !body.hasEffectiveAuthority) { if (indicator != null) indicator.active = false; return; }
            timer -= Time.fixedDeltaTime;
            // Searches again every 0.1 s, or on the next tick once the current target is lost or
            // dead.
            if (timer > 0 && Target) return;
            timer = 0.1f;
            target = input ? Find(body, new Ray(input.aimOrigin, input.aimDirection)) : null;
            if (indicator != null)
            {
                // The indicator shows only for a player-controlled body with the switch on, a
                // target, and stock left in the extra second slot.
                bool on = ShowIndicator && target && body.isPlayerControlled && slot && slot.stock > 0;
                indicator.targetTransform = on ? target.transform : null;
                indicator.active = on;
            }
        }
        void OnDisable() { if (indicator != null) indicator.active = false; }
        void OnDestroy() { if (indicator != null) indicator.active = false; }
        /// <summary>
        /// Tries a direct raycast first and accepts its hurtbox if it is a valid target within
        /// range of the body's core. Otherwise a cone search sorted by angle, excluding the
        /// caster's team and the caster, returns the first result that passes the same checks. Both
        /// searches reach 12 m past range, but the final range check measures from the body's core.
        /// </summary>
        public static HurtBox Find(CharacterBody b, Ray aim)
        {
            if (!b || !b.teamComponent) return null;
            float range = Tsk.Range;
            if (Combat.AimHit(aim, b, range + 12f, out RaycastHit hit, true) && hit.collider)
            {
                HurtBox h = hit.collider.GetComponent<HurtBox>();
                if (h && Combat.Target(h, b) && (hit.point - b.corePosition).magnitude <= range) return h;
            }
            BullseyeSearch s = new BullseyeSearch { searchOrigin = aim.origin, searchDirection = aim.direction,
                maxDistanceFilter = range + 12f, maxAngleFilter = Tsk.Cone, teamMaskFilter = TeamMask.all,
                filterByLoS = true, sortMode = BullseyeSearch.SortMode.Angle, viewer = b };
            s.teamMaskFilter.RemoveTeam(b.teamComponent.teamIndex); s.RefreshCandidates();
            s.FilterOutGameObject(b.gameObject);
            foreach (HurtBox h in s.GetResults())
                if (h && Combat.Target(h, b) && (h.transform.position - b.corePosition).magnitude <= range) return h;
            return null;
        }
    }

    // Tsukuyomi can only be used while its tracker holds a target.
    public class TsukuyomiSkillDef : SkillDef
    {
        /// <summary>
        /// Per-slot data that caches the body's tracker.
        /// </summary>
        class Data : BaseSkillInstanceData { public TsukuyomiTracker tracker; }
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        { return new Data { tracker = skillSlot.GetComponent<TsukuyomiTracker>() }; }
        /// <summary>
        /// With no data or no tracker the skill is never blocked; otherwise it needs the tracker's
        /// live target.
        /// </summary>
        static bool Has(GenericSkill s)
        {
            Data d = s.skillInstanceData as Data;
            return d == null || !d.tracker || d.tracker.HasTarget;
        }
        /// <summary>
        /// Both checks gate on the target, so the slot shows not ready and cannot fire while no one
        /// is targeted.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot) { return Has(skillSlot) && base.CanExecute(skillSlot); }
        public override bool IsReady(GenericSkill skillSlot) { return base.IsReady(skillSlot) && Has(skillSlot); }
    }

    public sealed class Tsukuyomi : BaseSkillState
    {
        public static string CastClip = "skl1_s";
        public static float CastStart = 0f, CastEnd = 1.1f;
        public GameObject victim;
        public ushort seed;
        Gesture gest;
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority picks the victim and seed; other peers receive them through
            // OnDeserialize.
            if (isAuthority)
            {
                // The victim is the one the indicator showed; fall back to a fresh search only if
                // that target is momentarily unusable.
                TsukuyomiTracker t = GetComponent<TsukuyomiTracker>();
                HurtBox h = t ? t.Target : null;
                if (!h) h = TsukuyomiTracker.Find(characterBody, GetAimRay());
                victim = h && h.healthComponent ? h.healthComponent.gameObject : null;
                // Random.Range with integers excludes the upper bound, so the seed is 1 to 64999,
                // and peers share it for matching nightmare effects.
                seed = (ushort)UnityEngine.Random.Range(1, 65000);
                // With no victim, the stock spent on activation is refunded.
                if (!victim && activatorSkillSlot) activatorSkillSlot.AddOneStock();
            }
            StartAimMode(Tsk.Cast + 0.4f, false);
            characterBody.SetAimTimer(Tsk.Cast + 0.4f);
            var v = CharVisual.Find(characterBody);
            // The effects run on each peer where the victim is known, and the server also starts
            // the server-side part of the nightmare.
            if (victim)
            {
                EyeSwap.Mangekyo(v, Tsk.TCollapse + 0.3f); AmaFx.EyeGlint(v, false); AmaFx.MangekyoFlash(v); Snd.Sfx("S_Eye", gameObject); Snd.Voice(characterBody, "Tsukuyomi", 1.1f, false, 2, false);
                Nightmare.Begin(characterBody, victim, seed);
                if (NetworkServer.active) TsukuyomiServer.Begin(characterBody, victim);
            }
            Combat.Trace?.Invoke("TSK_CAST victim=" + (victim ? victim.name : "none") + " authority=" + isAuthority + " server=" + NetworkServer.active);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // No victim ends the state after 0.15 s.
            if (isAuthority && fixedAge >= (victim ? Tsk.Cast : 0.15f)) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v && gest != null) v.EndGesture(gest, 0.2f);
            base.OnExit();
        }
        /// <summary>
        /// Only interrupts of PrioritySkill or higher can cut the cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
        /// <summary>
        /// Victim then seed; OnDeserialize reads them back in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(victim); w.Write(seed); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); victim = r.ReadGameObject(); seed = r.ReadUInt16(); }
    }
}
