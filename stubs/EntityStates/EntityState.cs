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
        public SerializableEntityStateType(string typeName) : this() { _typeName = typeName ?? ""; }

        public string typeName { get { return _typeName ?? ""; } }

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
        protected HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }
        protected InputBankTest inputBank { get { return GetComponent<InputBankTest>(); } }
        protected SkillLocator skillLocator { get { return GetComponent<SkillLocator>(); } }
        protected ModelLocator modelLocator { get { return GetComponent<ModelLocator>(); } }
        protected TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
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
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        protected bool isGrounded { get { CharacterMotor m = characterMotor; return !m || m.isGrounded; } }

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                attackSpeedStat = body.attackSpeed;
                damageStat = body.damage;
                critStat = body.crit;
                moveSpeedStat = body.moveSpeed;
            }
        }

        protected bool RollCrit() { return critStat > 0f && UnityEngine.Random.Range(0f, 100f) < critStat; }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // The button bound to the slot that activated this state is held.
        protected bool IsKeyDownAuthority()
        {
            GenericSkill slot = activatorSkillSlot;
            InputBankTest bank = inputBank;
            if (!slot || !bank) return false;
            SkillLocator loc = skillLocator;
            switch (loc ? loc.FindSkillSlot(slot) : SkillSlot.None)
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
            }
            ExtraSkillSlots.ExtraSkillLocator extra = GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
            ExtraSkillSlots.ExtraInputBankTest extraBank = GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            if (!extra || !extraBank) return false;
            if (slot == extra.extraFirst) return extraBank.extraSkill1.down;
            if (slot == extra.extraSecond) return extraBank.extraSkill2.down;
            if (slot == extra.extraThird) return extraBank.extraSkill3.down;
            if (slot == extra.extraFourth) return extraBank.extraSkill4.down;
            return false;
        }
    }
}
