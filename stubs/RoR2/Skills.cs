// Stand-in for the game's skill system (game not available here): GenericSkill slots holding a SkillDef with stock and
// recharge, SkillLocator, SkillFamily and the SkillDef rules for readiness and activation.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] internal RoR2.Skills.SkillFamily _skillFamily;

        public RoR2.Skills.SkillFamily skillFamily { get { return _skillFamily; } }
        public RoR2.Skills.SkillDef baseSkill { get; private set; }
        public RoR2.Skills.SkillDef skillDef { get; private set; }
        public RoR2.Skills.SkillDef.BaseSkillInstanceData skillInstanceData { get; private set; }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }

        public int maxStock { get; private set; }
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }

        public float baseRechargeInterval { get { return skillDef ? skillDef.baseRechargeInterval : 0f; } }
        /// <summary>
        /// The game shortens this interval by the body's cooldown scale and flat reductions from
        /// items, with a floor of half a second unless the base is shorter, while this stub takes
        /// the skill's base interval as it is.
        /// </summary>
        public float finalRechargeInterval { get { return Mathf.Max(0f, baseRechargeInterval); } }
        public float cooldownRemaining { get { return stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch); } }
        public bool mustKeyPress { get { return skillDef && skillDef.mustKeyPress; } }

        void Awake()
        {
            // A copy starts over from its family (it must not share the original's instance data).
            baseSkill = skillDef = null;
            skillInstanceData = null;
            characterBody = GetComponent<CharacterBody>();
            AssignDefault();
        }
        void Start() { AssignDefault(); }

        // The family's default variant becomes the base skill, with full stock, the first time a family is present.
        void AssignDefault()
        {
            if (baseSkill || !_skillFamily) return;
            RoR2.Skills.SkillDef def = _skillFamily.defaultSkillDef;
            if (!def) return;
            baseSkill = def;
            Assign(def);
            stock = maxStock;
        }

        void Assign(RoR2.Skills.SkillDef def)
        {
            if (skillDef) skillDef.OnUnassigned(this);
            skillDef = def;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            // The game adds the body's bonus stock from items to the skill's max stock, while here
            // maxStock is only baseMaxStock.
            maxStock = def ? def.baseMaxStock : 0;
            skillInstanceData = def ? def.OnAssigned(this) : null;
            if (def && def.fullRestockOnAssign) stock = maxStock;
            if (def && def.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
        }

        void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // Counts up while below max stock (not while the skill's own state runs if the def waits for its end).
        public void RunRecharge(float dt)
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            bool waiting = skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null
                && stateMachine.state.GetType() == skillDef.activationState.stateType;
            if (!waiting) rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }

        public void AddOneStock()
        {
            stock++;
            if (skillDef && skillDef.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
        }
        public void DeductStock(int count) { stock = Mathf.Max(0, stock - count); }

        public bool CanExecute() { return skillDef && skillDef.CanExecute(this); }
        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef
        {
            get { return variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null; }
        }

        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }

    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) { return null; }
        public virtual void OnUnassigned(GenericSkill skillSlot) { }

        public virtual bool IsReady(GenericSkill skillSlot) { return skillSlot.stock >= requiredStock; }

        // Ready, and the named machine has nothing queued and may be interrupted at this priority (or idles in its main state).
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine m = skillSlot.stateMachine;
            return IsReady(skillSlot) && m && !m.HasPendingState() && (m.CanInterruptState(interruptPriority) || m.IsInMainState());
        }

        /// <summary>
        /// The game's activation also tells the body that a skill was used, which drives its combat
        /// timer for isCombatSkill and on-use item effects, while this stub has no such step, so
        /// isCombatSkill has no effect here.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState next = InstantiateNextState(skillSlot);
            if (next != null) skillSlot.stateMachine.SetInterruptState(next, interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = activationState.Instantiate();
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) { return icon; }

        // Recharges, and drops the skill's state back to main when sprinting cancels it.
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
            EntityStateMachine m = skillSlot.stateMachine;
            CharacterBody body = skillSlot.characterBody;
            if (canceledFromSprinting && body && body.isSprinting && m && m.state != null
                && m.state.GetType() == activationState.stateType)
                m.SetNextStateToMain();
        }
    }
}
