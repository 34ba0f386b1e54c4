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

        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => ((int)damageType * 397) ^ ((int)damageTypeExtended * 31) ^ (int)damageSource;
        public override string ToString() => damageType + "|" + damageTypeExtended + "|" + damageSource;
    }

    /// <summary>
    /// This holds nothing, while the game's ProcChainMask keeps a mask of the procs already
    /// triggered in a chain, so proc chains are not tracked here.
    /// </summary>
    public struct ProcChainMask { }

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
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;

        public DamageReport(DamageInfo info, HealthComponent victim)
        {
            victimBody = victim ? victim.body : null;
            attacker = info.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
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
    }

    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }
    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }
    public interface IOnKilledServerReceiver { void OnKilledServer(DamageReport damageReport); }
}
