using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    // The decoy of "Explosive Crow Clone": a copy of Itachi's body on the owner's team. It forms
    // from crows, draws the attention of nearby enemies, and after its lifetime, a swap or its
    // death arms a fuse; when the fuse runs out it explodes once and is gone.
    public sealed class CrowDecoy : NetworkBehaviour
    {
        // Every live decoy.
        static readonly List<CrowDecoy> All = new List<CrowDecoy>();

        public static GameObject Prefab;

        // Synced at spawn, so the owner's client can find its decoy to swap with.
        public NetworkInstanceId ownerId;
        public int seed;
        public CharacterBody body;

        // Armed: the fuse is lit (on clients: the blast effect has begun), so no more swapping.
        bool armed, exploded, vanished;
        float born, fuseEnd, nextTaunt;
        Transform model;
        Vector3 modelRest;

        // Cloned from Itachi's body: every state machine idles, the skills and movement helpers
        // go, and death arms the fuse instead of killing.
        public static void Build(GameObject itachi)
        {
            Prefab = PrefabAPI.InstantiateClone(itachi, "ItachiCrowDecoyBody");
            CharacterBody b = Prefab.GetComponent<CharacterBody>();
            b.bodyFlags |= CharacterBody.BodyFlags.Masterless | CharacterBody.BodyFlags.IgnoreFallDamage;
            foreach (EntityStateMachine m in Prefab.GetComponents<EntityStateMachine>())
            {
                var idle = new SerializableEntityStateType(m.customName == "Body" ? typeof(CrowDecoyMain) : typeof(Idle));
                m.initialStateType = idle;
                m.mainStateType = idle;
            }
            Prefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(CrowDecoyDeath));
            foreach (var c in new Component[] { Prefab.GetComponent<WallRun>(), Prefab.GetComponent<ItachiRemoteMotion>(), Prefab.GetComponent<TsukuyomiTracker>() })
                if (c) Object.DestroyImmediate(c);
            Prefab.AddComponent<CrowDecoy>();
        }

        /// <summary>Server: the owner's decoy stands at the foot point, facing yaw.</summary>
        public static void ServerSpawn(CharacterBody owner, Vector3 foot, float yaw)
        {
            if (!NetworkServer.active || !Prefab || !owner) return;
            GameObject o = Object.Instantiate(Prefab, foot + Vector3.up, Quaternion.Euler(0f, yaw, 0f));
            CrowDecoy d = o.GetComponent<CrowDecoy>();
            d.ownerId = owner.netId;
            d.seed = Random.Range(1, 65000);
            TeamComponent team = o.GetComponent<TeamComponent>();
            if (team && owner.teamComponent) team.teamIndex = owner.teamComponent.teamIndex;
            CharacterDirection dir = o.GetComponent<CharacterDirection>();
            if (dir) dir.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            NetworkServer.Spawn(o);
            Combat.Trace?.Invoke("CROW_DECOY spawned at " + foot.ToString("0.0") + " team=" + (team ? team.teamIndex.ToString() : "?"));
        }

        /// <summary>The owner's live decoy that can still be swapped with, else null.</summary>
        public static CrowDecoy SwapTarget(CharacterBody owner)
        {
            if (!owner) return null;
            foreach (CrowDecoy d in All)
                if (d && !d.armed && d.ownerId == owner.netId && d.body && d.body.healthComponent && d.body.healthComponent.alive) return d;
            return null;
        }

        public CharacterBody Owner
        {
            get
            {
                GameObject o = Util.FindNetworkObject(ownerId);
                return o ? o.GetComponent<CharacterBody>() : null;
            }
        }

        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            if (!initial) return false;
            w.Write(ownerId);
            w.Write(seed);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            if (!initial) return;
            ownerId = r.ReadNetworkId();
            seed = r.ReadInt32();
        }

        void Start()
        {
            body = GetComponent<CharacterBody>();
            born = Time.time;
            nextTaunt = Time.time;
            All.Add(this);
            model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (model) modelRest = model.localPosition;
            // The clone gathers out of a vortex of crows; it shows once the flock has half formed.
            Crows.Vortex(body ? body.footPosition : transform.position, Crow.FormCrows, Crow.Form, seed);
            ModelHide.For(body, Crow.Form * Crow.FormFadeFrom);
            Crows.Orbit(transform, Crow.OrbitCrows, seed);
        }

        void OnDestroy()
        {
            All.Remove(this);
            Crows.Release(transform);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || exploded) return;
            if (!armed && Time.time - born >= Tuning.CloneLife.Value) ServerArm(Crow.ExpireFuse, "expired");
            if (armed && Time.time >= fuseEnd) Explode();
            else if (Time.time >= nextTaunt) { nextTaunt = Time.time + Crow.TauntEvery; Taunt(); }
        }

        // Enemies within the attention radius (at most ThreatRadius) turn on the clone.
        void Taunt()
        {
            float r = Mathf.Min(Tuning.CloneTaunt.Value, Crow.ThreatRadius);
            if (r <= 0f || !body || !body.mainHurtBox) return;
            foreach (CharacterBody e in CharacterBody.readOnlyInstancesList)
            {
                if (!e || !e.master || !Combat.TargetBody(e, body) || e.GetComponent<CrowDecoy>()) continue;
                if ((e.corePosition - body.corePosition).sqrMagnitude > r * r) continue;
                foreach (BaseAI ai in e.master.GetComponents<BaseAI>())
                    if (ai && ai.currentEnemy != null)
                    {
                        ai.currentEnemy.gameObject = gameObject;
                        ai.currentEnemy.bestHurtBox = body.mainHurtBox;
                        ai.enemyAttention = Mathf.Max(ai.enemyAttention, Crow.TauntEvery);
                    }
            }
        }

        /// <summary>Server: after the owner swapped, the clone stands at the owner's old place.</summary>
        public void ServerSwap(Vector3 from, Vector3 facing)
        {
            TeleportHelper.TeleportGameObject(gameObject, from);
            CharacterDirection dir = GetComponent<CharacterDirection>();
            if (dir) dir.forward = facing;
            ServerArm(Crow.SwapFuse, "swapped");
        }

        /// <summary>
        /// Server, once only: lights the fuse. The blast effect follows the clone; the damage is
        /// dealt when the fuse runs out. With no enemy in reach the blast is the quiet one.
        /// </summary>
        public void ServerArm(float fuse, string why)
        {
            if (!NetworkServer.active || armed || !body) return;
            armed = true;
            fuseEnd = Time.time + fuse;
            CharacterBody by = Owner ? Owner : body;
            bool quiet = Combat.Around(by, body.corePosition, Tuning.CloneRadius.Value, false).Count == 0;
            var data = new EffectData
            {
                origin = body.corePosition, scale = Tuning.CloneRadius.Value, genericFloat = fuse,
                genericUInt = (uint)(seed & 0xFFFF) | (quiet ? 0x10000u : 0u), start = transform.position
            };
            data.SetNetworkedObjectReference(gameObject);
            EffectManager.SpawnEffect(CrowBlastFx.Prefab, data, true);
            Combat.Trace?.Invoke("CROW_DECOY armed why=" + why + " fuse=" + fuse.ToString("0.00") + " quiet=" + quiet);
        }

        void Explode()
        {
            exploded = true;
            CharacterBody by = Owner ? Owner : body;
            Combat.Source = "CrowClone";
            int n = Combat.Blast(by, body.corePosition, Tuning.CloneRadius.Value, Tuning.CloneDamage.Value,
                Tuning.CloneProc.Value, Tuning.CloneForce.Value, inflictor: gameObject, damageSource: DamageSource.Utility);
            Combat.Trace?.Invoke("CROW_DECOY exploded hits=" + n);
            NetworkServer.Destroy(gameObject);
        }

        // ---- looks, driven by the blast effect and the swap ----

        public void MarkArmed() { armed = true; }

        /// <summary>u runs 0..1 through the premonition: the clone shudders harder.</summary>
        public void Destabilize(float u)
        {
            if (model) model.localPosition = modelRest + Random.insideUnitSphere * (0.06f * u);
        }

        public void Vanish()
        {
            if (vanished) return;
            vanished = true;
            Crows.Release(transform);
            if (body && body.modelLocator && body.modelLocator.modelTransform)
            {
                CharacterModel cm = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                if (cm) cm.invisibilityCount++;
            }
        }

        /// <summary>
        /// After a swap the clone shows up where the owner stood (from), hidden for a moment
        /// behind the swap's crows.
        /// </summary>
        public void SwapLook(Vector3 from, float seconds)
        {
            ModelHide.For(body, seconds);
        }

        /// <summary>Whoever strikes the clone has turned on a false body, and is Deceived.</summary>
        public static void OnDamageNotified(DamageDealtMessage m)
        {
            if (m == null || !m.victim || !m.attacker) return;
            CrowDecoy d = m.victim.GetComponent<CrowDecoy>();
            if (!d) return;
            ItachiFx.Feathers(m.position, 3, 0.2f, Vector3.zero);
            CharacterBody attacker = m.attacker.GetComponent<CharacterBody>();
            CharacterBody owner = d.Owner;
            if (attacker && owner) Deception.Apply(attacker, owner, Tuning.DeceiveSeconds.Value, "turned on the crow clone");
        }
    }
}
