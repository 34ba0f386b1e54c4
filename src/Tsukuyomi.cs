/*
 * Runs the Tsukuyomi sequence on the server and keeps its victim frozen while it plays out. Begin
 * checks the victim, its hurtbox and the distance, then creates a new GameObject with a
 * TsukuyomiServer component. That component stores the caster, the victim, the start time and one
 * crit roll, and it puts the victim's body state machine into TsukuyomiHeld. Each physics tick,
 * FixedUpdate fires every timeline event that has come due: the scheduled thrusts, then the final
 * thrust, then the collapse. It then marks a survivor Deceived and destroys itself. Running counts
 * the live sequences.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DamageType = RoR2.DamageType;

namespace ItachiMod
{
    // Tsukuyomi nightmare, server side: holds the victim in place, thrusts the sword at fixed times, then psychically breaks him
    public sealed class TsukuyomiServer : MonoBehaviour
    {
        /// <summary>
        /// Single thrusts use StabColor, while the final thrust and the collapse use FinalColor.
        /// </summary>
        public const DamageColorIndex StabColor = DamageColorIndex.Item, FinalColor = DamageColorIndex.SuperBleed;

        CharacterBody caster;
        HealthComponent victim;
        HurtBox hurt;
        /// <summary>
        /// Time.fixedTime at Begin, and every due time is measured from it.
        /// </summary>
        float t0;
        /// <summary>
        /// This is the timeline cursor: 0 up to stabs-1 are the thrusts, stabs is the final thrust
        /// and stabs+1 is the collapse.
        /// </summary>
        int next;
        /// <summary>
        /// Rolled once in Begin, so every hit of one sequence is either all crits or no crits.
        /// </summary>
        bool crit;
        /// <summary>
        /// Begin increments this and OnDestroy decrements it, so it tracks how many runner objects
        /// are alive.
        /// </summary>
        public static int Running;

        public static void Begin(CharacterBody caster, GameObject victimObj)
        {
            // On clients this returns quietly, and nothing is created.
            if (!NetworkServer.active || !caster || !victimObj) return;
            var h = victimObj.GetComponent<HealthComponent>();
            if (!h || !h.alive) return; // already dead: no nightmare, no buff
            var vb = h.body;
            var hurt = vb ? vb.mainHurtBox : null;
            // Used when the body has no main hurtbox or the object has no body.
            if (!hurt) hurt = victimObj.GetComponentInChildren<HurtBox>();
            if (!hurt || !Combat.Target(hurt, caster))
            {
                Combat.Trace?.Invoke("TSK_SERVER rejected victim=" + victimObj.name);
                return;
            }
            // The distance limit grows from Tsk.Range. For example, a Range of 20 allows 20*1.5+10
            // = 40 m between the hurtbox and the caster's core.
            if ((hurt.transform.position - caster.corePosition).magnitude > Tsk.Range * 1.5f + 10f)
            {
                Combat.Trace?.Invoke("TSK_SERVER too far");
                return;
            }
            var go = new GameObject("ItachiTsukuyomiServer");
            var r = go.AddComponent<TsukuyomiServer>();
            r.caster = caster;
            r.victim = h;
            r.hurt = hurt;
            r.t0 = Time.fixedTime;
            r.crit = caster.RollCrit();
            Running++;
            // The hold covers the whole timeline up to the collapse, plus some extra time.
            Hold(vb, Tsk.TCollapse + Tsk.HoldExtra);
            Combat.Trace?.Invoke("TSK_SERVER begin victim=" + victimObj.name + " boss=" + Tsk.IsBoss(vb) + " team=" + (vb && vb.teamComponent ? vb.teamComponent.teamIndex.ToString() : "?"));
        }

        /// <summary>
        /// Does nothing for bosses or where this side lacks effective authority over the victim's
        /// body. It uses the SetStateOnHurt target machine, or else the machine named "Body", and
        /// sets the victim's other idle machines to Idle.
        /// </summary>
        static void Hold(CharacterBody vb, float seconds)
        {
            if (!vb || Tsk.IsBoss(vb) || !vb.hasEffectiveAuthority) return; // champions stand firm
            var s = vb.GetComponent<SetStateOnHurt>();
            var sm = s ? s.targetStateMachine : null;
            if (!sm) sm = EntityStateMachine.FindByCustomName(vb.gameObject, "Body");
            if (!sm) return;
            // Death priority lets the hold override nearly any state, and ok only reports whether
            // the interrupt was accepted.
            bool ok = sm.SetInterruptState(new TsukuyomiHeld { duration = seconds }, InterruptPriority.Death);
            if (s && s.idleStateMachine != null)
                foreach (var m in s.idleStateMachine)
                    if (m && m != sm) m.SetNextState(new Idle());
            Combat.Trace?.Invoke("TSK_HOLD " + vb.name + " ok=" + ok + " seconds=" + seconds.ToString("0.00"));
        }

        void FixedUpdate()
        {
            float age = Time.fixedTime - t0;
            // If either side dies or the hurtbox disappears, the runner ends with no Deception.
            if (!caster || !caster.healthComponent || !caster.healthComponent.alive || !victim || !victim.alive || !hurt)
            {
                Combat.Trace?.Invoke("TSK_SERVER end early age=" + age.ToString("0.00") + " caster=" + (caster && caster.healthComponent && caster.healthComponent.alive) + " victim=" + (victim && victim.alive));
                Destroy(gameObject);
                return;
            }
            int stabs = Tsk.Stabs.Length;
            // Each pass uses up one event, so a long gap between ticks can fire several overdue
            // hits in a single FixedUpdate.
            while (next <= stabs + 1)
            {
                float due = next < stabs ? Tsk.Stabs[next] : next == stabs ? Tsk.TFinalStab : Tsk.TCollapse;
                if (age < due) break;
                // The thrusts use the TskStab coefficient and TskStabProc, while the final thrust
                // and the collapse use a proc of 1.
                float coef = next < stabs ? Tuning.TskStab.Value : next == stabs ? Tuning.TskFinalStab.Value : Tuning.TskBreak.Value;
                float proc = next < stabs ? Tuning.TskStabProc.Value : 1f;
                Combat.Source = "Tsukuyomi." + (next < stabs ? "stab" + (next + 1) : next == stabs ? "final" : "break");
                var c = hurt.collider;
                // Aims at the collider's bounds centre, or at the hurtbox position when there is
                // no collider.
                var hitPoint = c ? c.bounds.center : hurt.transform.position;
                Combat.Deal(caster, hurt, hitPoint, coef, proc, crit, Vector3.zero, DamageType.Generic, null, next < stabs ? StabColor : FinalColor, DamageSource.Special);
                next++;
                // A kill stops the loop, and on the next tick the early-end branch destroys the
                // runner.
                if (!victim || !victim.alive) break;
            }
            // This is true only once the collapse, at index stabs+1, has fired.
            if (next > stabs + 1)
            {
                if (victim && victim.alive && victim.body)
                    Deception.Apply(victim.body, caster, Tuning.DeceiveSeconds.Value, "survived Tsukuyomi");
                Destroy(gameObject);
            }
        }

        void OnDestroy() { Running--; }
    }

    // the held state: planted, no attack can be thrown
    public sealed class TsukuyomiHeld : BaseState
    {
        /// <summary>
        /// Begin always replaces this default, but deserialization can also overwrite it.
        /// </summary>
        public float duration = 2f;
        EntityStateMachine[] idle;

        public override void OnEnter()
        {
            base.OnEnter();
            var s = GetComponent<SetStateOnHurt>();
            // Caches the machines to keep idle, so FixedUpdate does not look them up every tick.
            idle = s ? s.idleStateMachine : null;
            Stop();
        }

        /// <summary>
        /// Clears every motion source the state can reach: motor velocity and root motion,
        /// rigidbody motion, and input movement.
        /// </summary>
        void Stop()
        {
            if (characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.rootMotion = Vector3.zero; }
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
            if (rigidbody && !rigidbody.isKinematic) rigidbody.velocity = Vector3.zero;
            if (inputBank) inputBank.moveVector = Vector3.zero;
        }

        // every tick: keep him planted and the other state machines idle until the hold runs out
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            Stop();
            if (idle != null)
                foreach (var m in idle)
                    if (m && m != outer && !(m.state is Idle)) m.SetNextState(new Idle());
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only interrupts of Death priority or higher can end the hold before its duration runs
        /// out.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }

        /// <summary>
        /// duration is written after the base data and read back in the same order, so remote
        /// copies of the state hold for the same time.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(duration); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); duration = r.ReadSingle(); }
    }
}
