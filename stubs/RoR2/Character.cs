// Stand-in for RoR2's CharacterBody and buffs (game not available here): level-scaled stats recomputed through R2API's hook, timed buffs, cached parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public bool isCooldown;
        public bool isElite;
        public Sprite iconSprite;
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0u, IgnoreFallDamage = 1u, Mechanical = 2u, Masterless = 4u, ImmuneToGoo = 8u, ImmuneToExecutes = 16u,
            SprintAnyDirection = 32u, ResistantToAOE = 64u, HasBackstabPassive = 128u, ImmuneToVoidDeath = 256u, OverheatImmune = 512u
        }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.clear;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public Transform coreTransform;
        public Transform aimOriginTransform;

        public float baseMaxHealth, levelMaxHealth;
        public float baseRegen, levelRegen;
        public float baseMoveSpeed, levelMoveSpeed;
        public float baseAcceleration;
        public float baseJumpPower, levelJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage, levelDamage;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public bool isElite { get; private set; }
        // The game reads the team level; here the level is set directly.
        float _level = 1f;
        public float level { get => _level; set { _level = value; statsDirty = true; } }
        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public uint skinIndex { get; set; }

        [NonSerialized] public bool statsDirty = true;
        public GameObject masterObject { get; set; }
        public float aimTimer { get; private set; }
        public bool shouldAim => aimTimer > 0f && !isSprinting;

        bool sprinting;
        Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        List<TimedBuff> timedBuffs = new List<TimedBuff>();

        class TimedBuff { public BuffDef def; public float timer; }

        // Parts are looked up on first use and kept (so a part added after Awake is still found).
        HealthComponent _health; TeamComponent _team; CharacterMotor _motor; CharacterDirection _direction;
        InputBankTest _input; ModelLocator _model; Rigidbody _rigidbody;
        T Part<T>(ref T cache) where T : Component => cache ? cache : (cache = GetComponent<T>());
        public HealthComponent healthComponent => Part(ref _health);
        public TeamComponent teamComponent => Part(ref _team);
        public CharacterMotor characterMotor => Part(ref _motor);
        public CharacterDirection characterDirection => Part(ref _direction);
        public InputBankTest inputBank => Part(ref _input);
        public ModelLocator modelLocator => Part(ref _model);
        public Rigidbody rigidbody => Part(ref _rigidbody);

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                Transform model = modelLocator ? modelLocator.modelTransform : null;
                return model ? model.GetComponent<HurtBoxGroup>() : GetComponentInChildren<HurtBoxGroup>();
            }
        }
        public HurtBox mainHurtBox { get { HurtBoxGroup g = hurtBoxGroup; return g ? g.mainHurtBox : null; } }

        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting != value) { sprinting = value; statsDirty = true; } }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition
        {
            get
            {
                Vector3 p = transform.position;
                if (characterMotor) p.y -= characterMotor.capsuleHeight * 0.5f;
                return p;
            }
        }
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;

        void Awake()
        {
            buffs = new Dictionary<BuffDef, int>();
            timedBuffs = new List<TimedBuff>();
            statsDirty = true;
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void Start() { RecalculateStats(); }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.def);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() { statsDirty = true; }
        public void SetAimTimer(float duration) { aimTimer = duration; }

        public void RecalculateStats()
        {
            statsDirty = false;
            var args = new RecalculateStatsAPI.StatHookEventArgs();
            RecalculateStatsAPI.Raise(this, args);
            float lv = level - 1f;
            float oldMax = maxHealth;

            maxHealth = (baseMaxHealth + args.baseHealthAdd + (levelMaxHealth + args.levelHealthAdd) * lv) * (1f + args.healthMultAdd);
            regen = (baseRegen + args.baseRegenAdd + (levelRegen + args.levelRegenAdd) * lv) * (1f + args.regenMultAdd);
            float speed = (baseMoveSpeed + args.baseMoveSpeedAdd + (levelMoveSpeed + args.levelMoveSpeedAdd) * lv) * (1f + args.moveSpeedMultAdd);
            // The game's own slow debuff halves speed the same way the hook's reduction term does.
            float slow = HasBuff(RoR2Content.Buffs.Slow50) ? 0.5f : 0f;
            speed /= 1f + args.moveSpeedReductionMultAdd + slow;
            if (isSprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = speed;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = (baseJumpPower + args.baseJumpPowerAdd + (levelJumpPower + args.levelJumpPowerAdd) * lv) * (1f + args.jumpPowerMultAdd);
            // No item adds to this here, while the game adds extra jumps for items the body holds.
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + args.baseDamageAdd + (levelDamage + args.levelDamageAdd) * lv) * (1f + args.damageMultAdd);
            attackSpeed = (baseAttackSpeed + args.baseAttackSpeedAdd + levelAttackSpeed * lv) * (1f + args.attackSpeedMultAdd)
                / (1f + args.attackSpeedReductionMultAdd);
            crit = baseCrit + levelCrit * lv + args.critAdd;
            critMultiplier = 2f + args.critDamageMultAdd;
            armor = (baseArmor + levelArmor * lv + args.armorAdd) * (1f + args.armorMultAdd);

            bool elite = false;
            foreach (KeyValuePair<BuffDef, int> kv in buffs) if (kv.Value > 0 && kv.Key && kv.Key.isElite) elite = true;
            isElite = elite;

            if (healthComponent && oldMax != maxHealth) healthComponent.OnMaxHealthChanged(oldMax, maxHealth);
        }

        /// <summary>
        /// This is a plain random roll against crit, whereas the game rolls through Util.CheckRoll
        /// with the master, so luck can change the result there.
        /// </summary>
        public bool RollCrit() => crit > 0f && UnityEngine.Random.value * 100f < crit;

        // Buffs
        public int GetBuffCount(BuffDef def) => def && buffs.TryGetValue(def, out int n) ? n : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void AddBuff(BuffDef def)
        {
            if (!def) return;
            int n = GetBuffCount(def);
            if (n > 0 && !def.canStack) return;
            buffs[def] = n + 1;
            statsDirty = true;
        }

        public void RemoveBuff(BuffDef def)
        {
            int n = GetBuffCount(def);
            if (n <= 0) return;
            buffs[def] = n - 1;
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            if (!def.canStack)
            {
                foreach (TimedBuff t in timedBuffs)
                    if (t.def == def) { t.timer = Mathf.Max(t.timer, duration); return; }
                if (HasBuff(def)) return;   // held untimed: leave it as it is
            }
            timedBuffs.Add(new TimedBuff { def = def, timer = duration });
            AddBuff(def);
        }

        public void ClearTimedBuffs(BuffDef def)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].def != def) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(def);
            }
        }
    }
}
