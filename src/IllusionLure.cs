/*
 * Builds a decoy body from a cloned Commando prefab, spawns it on the server where a lure is cast,
 * and sends its settings to clients once, in the spawn payload. Each copy's Start works out when
 * the lure was born on that machine, registers it in All and asks IllusionView for a visual. On
 * the server, every hit on the decoy is rejected, shows a ripple at most once per 0.2 s, and marks
 * the attacker as deceived by the owner. Owner and victims are stored as network ids and looked up
 * on each call, so objects that have since vanished come back as null or are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    // Networked decoy body left where the lure was cast. It rejects every hit, flashes a ripple
    // where it was struck, and marks the attacker as deceived by its owner.
    public sealed class IllusionLure : NetworkBehaviour, IOnIncomingDamageServerReceiver
    {
        // Every live lure.
        public static readonly List<IllusionLure> All = new List<IllusionLure>();

        /// <summary>
        /// Set by Build and null until Build succeeds; ServerSpawn returns null while it is unset.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Effect prefab emitted on each throttled hit; its RippleView runs wherever the effect
        /// plays.
        /// </summary>
        public static GameObject RippleFx;

        // Synced at spawn so a late-joining client sees the same scene.
        public NetworkInstanceId ownerId;
        /// <summary>
        /// These fields are sent only in the initial serialization, so changing them after
        /// NetworkServer.Spawn reaches no client.
        /// </summary>
        public int seed;
        public int nShur;
        public float yaw;
        public float ageAtSend;   // seconds since birth, so lures born before a client arrives
                                  // still finish their own choreography on time

        public float localStart;

        /// <summary>
        /// Set only by ServerSpawn on the server, and read there by OnSerialize and Start.
        /// </summary>
        private float serverBorn;
        /// <summary>
        /// Starts at 0, so the first hit always shows a ripple.
        /// </summary>
        private float nextRipple;

        /// <summary>
        /// Set in OnDestroy so an IllusionView still holding this lure can tell that it has been
        /// destroyed.
        /// </summary>
        [NonSerialized] public bool gone;

        // Cloned from CommandoBody: every state machine idles, death changes nothing, and the
        // model loses its renderers, animators, skins and sound emitters, so the body stays
        // exactly where it was cast.
        public static void Build()
        {
            GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!commando)
            {
                // If the Commando body is missing, Prefab and RippleFx are never set.
                Plugin.Log.LogWarning("ITACHI_EPH no CommandoBody");
                return;
            }
            // Every edit below is made to this clone, not to the Commando prefab.
            Prefab = PrefabAPI.InstantiateClone(commando, "ItachiIllusionBody");
            CharacterBody body = Prefab.GetComponent<CharacterBody>();
            body.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes
                           | CharacterBody.BodyFlags.IgnoreFallDamage
                           | CharacterBody.BodyFlags.Masterless;
            body.baseNameToken = "ITACHI_NAME";
            body.subtitleNameToken = "ITACHI_SUBTITLE";
            // Health stays at 1000 at every level, with no regen and no armour.
            body.baseMaxHealth = 1000f;
            body.levelMaxHealth = 0f;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseArmor = 0f;

            foreach (EntityStateMachine machine in Prefab.GetComponents<EntityStateMachine>())
            {
                // The machine named "Body" gets IllusionIdle and every other machine gets the
                // stock Idle, set as both the initial and the main state so none of them ever
                // leaves it.
                Type idle = machine.customName == "Body" ? typeof(IllusionIdle) : typeof(EntityStates.Idle);
                machine.initialStateType = new SerializableEntityStateType(idle);
                machine.mainStateType = new SerializableEntityStateType(idle);
            }
            CharacterDeathBehavior death = Prefab.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                death.deathState = new SerializableEntityStateType(typeof(IllusionIdle));
            }
            TeamComponent team = Prefab.GetComponent<TeamComponent>();
            if (team)
            {
                team.hideAllyCardDisplay = true;
            }
            ModelLocator locator = Prefab.GetComponent<ModelLocator>();
            GameObject model = locator && locator.modelTransform ? locator.modelTransform.gameObject : null;
            if (model)
            {
                // Meshes, skin controller and sound emitters all go; the animators are switched off.
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                {
                    // DestroyImmediate is needed because this edits a prefab, and a deferred
                    // Destroy would not take effect before instances are cloned from it.
                    UnityEngine.Object.DestroyImmediate(r);
                }
                foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
                {
                    animator.enabled = false;
                }
                ModelSkinController skins = model.GetComponent<ModelSkinController>();
                if (skins)
                {
                    UnityEngine.Object.DestroyImmediate(skins);
                }
                CharacterModel cm = model.GetComponent<CharacterModel>();
                if (cm)
                {
                    // With an empty renderer list and no item display rules, CharacterModel is
                    // left with nothing to draw.
                    cm.baseRendererInfos = new CharacterModel.RendererInfo[0];
                    cm.itemDisplayRuleSet = null;
                }
                foreach (Component c in model.GetComponentsInChildren<Component>(true))
                {
                    // Skips entries that no longer exist by the time the loop reaches them.
                    if (!c)
                    {
                        continue;
                    }
                    string type = c.GetType().Name;
                    // The sound components are matched by type name; FootstepHandler is matched by
                    // type.
                    if (type == "AkEvent" || type == "AkAmbient" || type == "PlaySoundOnEvent" || c is FootstepHandler)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }
            }
            Prefab.layer = LayerIndex.playerBody.intVal;

            // Every instance spawned from the prefab carries this component.
            Prefab.AddComponent<IllusionLure>();
            RippleFx = Fx.MakeEffect("ItachiIllusionRipple", g => g.AddComponent<RippleView>());
        }

        // Server only: spawns the decoy just above the caster's feet, facing the given yaw, on the
        // caster's team, remembering the victims it was cast at.
        public static GameObject ServerSpawn(CharacterBody caster, Vector3 foot, float yaw,
                                             int seed, int nShur, CharacterBody[] victims)
        {
            // Returns null off the server, before Build has succeeded, or with no caster.
            if (!NetworkServer.active || !Prefab || !caster)
            {
                return null;
            }
            // Placed one unit above the given foot point; IllusionView later lowers its spot by
            // the same unit.
            GameObject o = UnityEngine.Object.Instantiate(Prefab, foot + Vector3.up, Quaternion.Euler(0f, yaw, 0f));
            IllusionLure l = o.GetComponent<IllusionLure>();
            l.ownerId = caster.netId;
            l.seed = seed;
            l.nShur = nShur;
            l.yaw = yaw;
            l.serverBorn = Time.time;
            // victims must be non-null and hold no null entries, since Select reads netId from
            // each entry.
            l.victimIds = victims.Select(v => v.netId).ToArray();
            TeamComponent team = o.GetComponent<TeamComponent>();
            if (team && caster.teamComponent)
            {
                team.teamIndex = caster.teamComponent.teamIndex;
            }
            CharacterDirection dir = o.GetComponent<CharacterDirection>();
            if (dir)
            {
                dir.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            }
            // Spawned only after every field is set, because the initial OnSerialize runs as part
            // of the spawn.
            NetworkServer.Spawn(o);
            return o;
        }

        /// <summary>
        /// Writes only the initial payload; returning false afterwards means nothing is sent again.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            if (!initial)
            {
                return false;
            }
            w.Write(ownerId);
            w.Write(seed);
            // Sent as a byte, so nShur must stay in 0–255; 300, for example, would arrive as 44.
            w.Write((byte)nShur);
            w.Write(yaw);
            // The age at the moment of sending, which clients read into ageAtSend.
            w.Write(Time.time - serverBorn);
            // The victim count is also a byte, so at most 255 ids can be sent in a form that reads
            // back correctly.
            w.Write((byte)victimIds.Length);
            foreach (NetworkInstanceId id in victimIds)
            {
                w.Write(id);
            }
            return true;
        }

        /// <summary>
        /// Reads the fields back in exactly the order OnSerialize wrote them.
        /// </summary>
        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            if (!initial)
            {
                return;
            }
            ownerId = r.ReadNetworkId();
            seed = r.ReadInt32();
            nShur = r.ReadByte();
            yaw = r.ReadSingle();
            ageAtSend = r.ReadSingle();
            int n = r.ReadByte();
            victimIds = new NetworkInstanceId[n];
            for (int i = 0; i < n; i++)
            {
                victimIds[i] = r.ReadNetworkId();
            }
        }

        /// <summary>
        /// Example: on the server with Time.time 10 and serverBorn 9.5, localStart is 9.5; on a
        /// client that reads ageAtSend 3 when its Time.time is 50, localStart is 47.
        /// </summary>
        private void Start()
        {
            // Real time since birth on this client, whichever way it arrived.
            localStart = Time.time - (NetworkServer.active ? Time.time - serverBorn : ageAtSend);
            All.Add(this);
            // Begin may give the lure no view if the pool is full.
            IllusionView.Begin(this);
        }

        private void OnDestroy()
        {
            gone = true;
            All.Remove(this);
        }

        /// <summary>
        /// Looked up by network id on every read, and null once the owner can no longer be found.
        /// </summary>
        public CharacterBody Owner
        {
            get
            {
                GameObject o = Util.FindNetworkObject(ownerId);
                return o ? o.GetComponent<CharacterBody>() : null;
            }
        }

        /// <summary>
        /// Ids that no longer resolve to a CharacterBody are dropped, so the result can be shorter
        /// than victimIds.
        /// </summary>
        public CharacterBody[] Victims()
        {
            List<CharacterBody> bodies = new List<CharacterBody>();
            foreach (NetworkInstanceId id in victimIds)
            {
                GameObject o = Util.FindNetworkObject(id);
                CharacterBody b = o ? o.GetComponent<CharacterBody>() : null;
                if (b)
                {
                    bodies.Add(b);
                }
            }
            return bodies.ToArray();
        }

        /// <summary>
        /// Empty by default, so serializing and Victims work on an instance that was never given
        /// victims.
        /// </summary>
        public NetworkInstanceId[] victimIds = new NetworkInstanceId[0];

        /// <summary>
        /// Runs on the server for each hit the decoy receives.
        /// </summary>
        public void OnIncomingDamageServer(DamageInfo info)
        {
            if (info == null)
            {
                return;
            }
            // The hit is rejected, so it deals no damage to the decoy.
            info.rejected = true;
            if (Time.time >= nextRipple)
            {
                // Throttles ripples to one per 0.2 s: hits at 1.0, 1.1 and 1.25 s show ripples at
                // 1.0 and 1.25.
                nextRipple = Time.time + 0.2f;
                // A zero hit position falls back to one unit above the decoy.
                Fx.Emit(RippleFx, info.position != Vector3.zero ? info.position : transform.position + Vector3.up,
                        1f, transform.position, 0f, null);
            }
            // Whoever strikes the illusion is marked as deceived by its owner.
            CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            CharacterBody owner = Owner;
            if (attacker && owner)
            {
                // The mark lasts Eph.Window plus the tuned deceive time, and only when both
                // attacker and owner can be found.
                Deception.Apply(attacker, owner, Eph.Window + Tuning.DeceiveSeconds.Value,
                               "struck an illusion");
            }
        }

        // Hit flash: a ring and a few feathers where the strike landed, and a flicker on the
        // illusion view standing at the lure.
        private sealed class RippleView : MonoBehaviour
        {
            /// <summary>
            /// The ring and feathers appear at the effect origin; Flicker is given
            /// effectData.start, or the hit point when there is no effect data.
            /// </summary>
            private void Start()
            {
                EffectComponent effect = GetComponent<EffectComponent>();
                Vector3 at = effect && effect.effectData != null ? effect.effectData.origin : transform.position;
                ItachiFx.Quad(IllusionView.RippleMat, at, 0.9f, 0.3f, UnityEngine.Random.value * 360f, 2.4f, 0f, null, 1.3f);
                ItachiFx.Feathers(at, 2, 0.15f, Vector3.zero);
                IllusionView.Flicker(effect && effect.effectData != null ? effect.effectData.start : at);
                // The effect object removes itself after 0.4 s.
                UnityEngine.Object.Destroy(gameObject, 0.4f);
            }
        }
    }
}
