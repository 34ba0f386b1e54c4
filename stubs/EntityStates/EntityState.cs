// Stand-in for the game's EntityStates base classes (game not available here): plain states driven by EntityStateMachine.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    // Names a state class; kept as the type plus its assembly-qualified name.
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        private Type type;

        public SerializableEntityStateType(Type stateType) : this() { this.stateType = stateType; }

        public Type stateType
        {
            get
            {
                if (type == null && !string.IsNullOrEmpty(_typeName)) type = Type.GetType(_typeName);
                return type != null && typeof(EntityState).IsAssignableFrom(type) ? type : null;
            }
            set
            {
                type = value != null && typeof(EntityState).IsAssignableFrom(value) ? value : null;
                _typeName = type != null ? type.AssemblyQualifiedName : "";
            }
        }

        internal EntityState Instantiate()
        {
            Type t = stateType;
            return t != null && !t.IsAbstract ? (EntityState)Activator.CreateInstance(t) : null;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float age { get; protected set; }
        public float fixedAge { get; protected set; }

        protected GameObject gameObject { get { return outer ? outer.gameObject : null; } }
        protected Transform transform { get { return outer ? outer.transform : null; } }
        protected CharacterBody characterBody { get { return GetComponent<CharacterBody>(); } }
        protected CharacterMotor characterMotor { get { return GetComponent<CharacterMotor>(); } }
        protected CharacterDirection characterDirection { get { return GetComponent<CharacterDirection>(); } }
        protected InputBankTest inputBank { get { return GetComponent<InputBankTest>(); } }
        protected SkillLocator skillLocator { get { return GetComponent<SkillLocator>(); } }
        protected ModelLocator modelLocator { get { return GetComponent<ModelLocator>(); } }
        protected Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        protected RigidbodyMotor rigidbodyMotor { get { return GetComponent<RigidbodyMotor>(); } }

        // Authority over the object: a plain local object (no network identity) or one this peer has authority over.
        protected bool isAuthority
        {
            get
            {
                NetworkIdentity id = GetComponent<NetworkIdentity>();
                return !id || Util.HasEffectiveAuthority(id);
            }
        }

        protected T GetComponent<T>() where T : Component { return outer ? outer.GetComponent<T>() : null; }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            CharacterDirection dir = characterDirection;
            InputBankTest bank = inputBank;
            if (snap && dir && bank)
            {
                Vector3 f = bank.aimDirection; f.y = 0f;
                if (f.sqrMagnitude > 0.0001f) dir.forward = f.normalized;
            }
            CharacterBody body = characterBody;
            if (body) body.SetAimTimer(duration);
        }

        protected static void Destroy(UnityEngine.Object obj) { UnityEngine.Object.Destroy(obj); }
    }

    // Placeholder a machine holds before its first real state.
    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;

        /// <summary>
        /// In this stub OnEnter reads only attack speed from the body, while the game's BaseState
        /// also fills damage, crit and move speed stats.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                attackSpeedStat = body.attackSpeed;
            }
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}
