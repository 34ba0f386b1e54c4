// Stand-in for RoR2's damage data (game not available here): damage flags, hit info, reports, client notices and receivers.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0u, NonLethal = 1u, BypassArmor = 2u, ResetCooldownsOnKill = 4u, SlowOnHit = 8u,
        WeakPointHit = 0x10u, Stun1s = 0x20u, IgniteOnHit = 0x40u, Freeze2s = 0x80u, BleedOnHit = 0x200u,
        Silent = 0x400u, PoisonOnHit = 0x800u, PercentIgniteOnHit = 0x1000u, BypassOneShotProtection = 0x2000u,
        BypassBlock = 0x10000u, AOE = 0x200000u, DoT = 0x400000u
    }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0u }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0u, Primary = 1u, Secondary = 2u, Utility = 4u, Special = 8u, Equipment = 16u, Hazard = 32u
    }

    public enum DamageColorIndex : byte
    {
        Default, Bleed, Heal, Sniper, WeakPoint, CritHeal, Item, Poison, DeathMark, SuperBleed, Void, Fragile, Count
    }

    [Serializable]
    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type; damageTypeExtended = extended; damageSource = source;
        }

        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageType(DamageTypeCombo c) => c.damageType;
        public static DamageTypeCombo operator |(DamageTypeCombo c, DamageType t) { c.damageType |= t; return c; }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource;
        public override string ToString() => damageType + "|" + damageTypeExtended + "|" + damageSource;
    }

    [Serializable]
    public struct ProcChainMask
    {
        public uint mask;
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public DamageTypeCombo damageType => damageInfo.damageType;

        public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            damageInfo = info; this.victim = victim; this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = info.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamComponent.GetObjectTeam(attacker);
        }
    }

    // What every client is told about a landed hit (the game sends it over the network; here it is raised directly).
    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool hitLowHealth;
    }

    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }
    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }
    public interface IOnKilledServerReceiver { void OnKilledServer(DamageReport damageReport); }
}
