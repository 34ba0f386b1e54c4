// Stand-in for RoR2's health, hurt boxes and global combat events (game not available here): armor-scaled damage, death hand-off, client notices.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        bool wasAlive = true;

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());
        public float fullHealth => body ? body.maxHealth : health;
        public float combinedHealth => health;   // no shield or barrier in this stand-in
        public bool alive => health > 0f;

        // Called by CharacterBody.RecalculateStats: a fresh body starts full, a raised maximum adds the difference.
        internal void OnMaxHealthChanged(float oldMax, float newMax)
        {
            if (!wasAlive) return;
            if (oldMax <= 0f) health = newMax;
            else if (newMax > oldMax) health += newMax - oldMax;
            health = Mathf.Min(health, newMax);
        }

        void FixedUpdate()
        {
            if (NetworkServer.active && alive && body && body.regen > 0f) Heal(body.regen * Time.fixedDeltaTime, default, false);
        }

        /// <summary>
        /// The game's Heal scales the amount by healing bonuses from items, while this stub adds
        /// the amount as given, capped at fullHealth, and ignores procChainMask and nonRegen.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        /// <summary>
        /// The game's TakeDamage also runs damage through shield and barrier and honours immunity
        /// and one-shot protection, while here the armor-scaled amount comes straight off health.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !NetworkServer.active || !alive) return;
            foreach (IOnIncomingDamageServerReceiver r in GetComponents<IOnIncomingDamageServerReceiver>())
                r.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;

            float damage = damageInfo.damage;
            CharacterBody by = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (damageInfo.crit) damage *= by ? by.critMultiplier : 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) damage = Mathf.Min(damage, Mathf.Max(0f, health - 1f));

            health = Mathf.Max(0f, health - damage);
            if (damageInfo.force != Vector3.zero) ApplyForce(damageInfo.force);

            var report = new DamageReport(damageInfo, this);
            foreach (IOnTakeDamageServerReceiver r in GetComponents<IOnTakeDamageServerReceiver>()) r.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            // In the game this notice travels to clients as a network message and the event fires
            // when they receive it, while this stub raises it at once on the server within the
            // same TakeDamage call.
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage {
                victim = gameObject, attacker = damageInfo.attacker, damage = damage, crit = damageInfo.crit,
                position = damageInfo.position, damageType = damageInfo.damageType,
                damageColorIndex = damageInfo.damageColorIndex
            });
            if (!alive) Die(report);
        }

        void ApplyForce(Vector3 force)
        {
            if (body && body.characterMotor) body.characterMotor.ApplyForce(force);
            else if (body && body.rigidbody && !body.rigidbody.isKinematic && body.rigidbody.mass > 0f) body.rigidbody.velocity += force / body.rigidbody.mass;
        }

        // alive -> dead: server receivers, then the body's CharacterDeathBehavior moves its state machine to the death state.
        void Die(DamageReport report)
        {
            if (!wasAlive) return;
            wasAlive = false;
            foreach (IOnKilledServerReceiver r in GetComponents<IOnKilledServerReceiver>()) r.OnKilledServer(report);
            GlobalEventManager.ServerCharacterDeath(report);
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }
    }

    public class HurtBox : MonoBehaviour
    {
        // Every enabled hurt box; BullseyeSearch picks the bullseye ones at query time.
        internal static readonly List<HurtBox> enabledList = new List<HurtBox>();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;

        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
        Collider _collider;
        public Collider collider => _collider ? _collider : (_collider = GetComponent<Collider>());

        void OnEnable() { if (!enabledList.Contains(this)) enabledList.Add(this); }
        void OnDisable() { enabledList.Remove(this); }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    [Serializable]
    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox) return default;
            return new HurtBoxReference {
                rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : hurtBox.gameObject,
                hurtBoxIndexPlusOne = (byte)(hurtBox.healthComponent ? hurtBox.indexInGroup + 1 : 0)
            };
        }

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject) return null;
            if (hurtBoxIndexPlusOne == 0) return rootObject.GetComponent<HurtBox>();
            CharacterBody b = rootObject.GetComponent<CharacterBody>();
            HurtBoxGroup g = b ? b.hurtBoxGroup : null;
            int i = hurtBoxIndexPlusOne - 1;
            return g && g.hurtBoxes != null && i < g.hurtBoxes.Length ? g.hurtBoxes[i] : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public static void ClientDamageNotified(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
        public static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // Item procs and on-hit debuffs live here in the game; this stand-in has no items, so only the event remains.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// The game runs item effects that trigger on any hit here, while in this stub the method
        /// does nothing.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }
}
