/*
 * Provides timing constants, victim detection and body measurements for the Ephemeral illusion
 * skill, along with its skill gate and cast state. Watching decides whether one enemy is looking
 * at Itachi. Gather lists the nearest such watchers, and AnyWatching is a quick yes/no test.
 * EphemeralSkillDef uses AnyWatching, cached per slot, to allow or block the cast. EphemeralCast
 * holds the aim pose, has the server call EphemeralServer.Begin once after Acquire, and on
 * authority returns to the main state after CastTime. Bounds feeds Head, Centre and Size, and also
 * the Deception overlay's sigil placement.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using RoR2.Skills;
using RoR2.CharacterAI;
using EntityStates;

namespace ItachiMod
{
    // EPHEMERAL - shared timing, targeting and body measurements for the illusion skill.
    public static class Eph
    {
        public static int Casts, LastVictims, LastFigures, Hits;

        /// <summary>
        /// Acquire and CastTime are compared against the cast state's fixedAge, in seconds.
        /// </summary>
        public static float Acquire = 0.12f;
        public static float CastTime = 0.55f;
        public static float FormStart = 0.25f;
        public static float FormEnd = 1.05f;
        public static float GroupRadius = 7f;
        public static float SpotOut = 3.6f;
        public static float BossRedirect = 1.2f;
        public static float Hesitate = 1f;
        public static int MaxFigures = 6;

        /// <summary>
        /// Whatever the configured value, the window is never shorter than 0.5s. BreakAt adds it to
        /// FormEnd, so a 2s window gives 3.05.
        /// </summary>
        public static float Window { get { return Mathf.Max(0.5f, Tuning.EphWindow.Value); } }
        public static float BreakAt { get { return FormEnd + Window; } }

        /// <summary>
        /// The flight time grows with k: k = 0 gives 0.16, and k = 4 gives 0.34.
        /// </summary>
        public static float Flight(int k) { return 0.16f + 0.045f * k; }

        /// <summary>
        /// 1–8 victims get 3 each, 9–16 get 2, and 17 or more get 1. Zero or a negative count also
        /// gets 3.
        /// </summary>
        public static int ShurikenPer(int victims)
        {
            if (victims > 16) return 1;
            if (victims > 8) return 2;
            return 3;
        }

        // An enemy watches Itachi when it is in range and facing him (aim or body), or - on the server - when its AI
        // has him as its current enemy; either way it must have a line of sight unless it is very close.
        public static bool Watching(CharacterBody e, CharacterBody itachi, bool server, out bool attention)
        {
            attention = false;
            // Player-controlled bodies, bodies Combat.TargetBody rejects, and lure or decoy bodies
            // never count as watchers.
            if (!e || !itachi || e.isPlayerControlled || !Combat.TargetBody(e, itachi))
                return false;
            if (e.GetComponent<IllusionLure>() || e.GetComponent<CrowDecoy>())
                return false;
            Vector3 from = e.inputBank ? e.inputBank.aimOrigin : e.corePosition;
            Vector3 toward = itachi.corePosition - from;
            float dist = toward.magnitude;
            if (dist > Tuning.EphRange.Value)
                return false;
            // Attention is only checked on the server. Any one of the master's AIs targeting
            // Itachi is enough.
            if (server && e.master)
            {
                foreach (BaseAI ai in e.master.GetComponents<BaseAI>())
                    if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject == itachi.gameObject)
                        attention = true;
            }
            float cone = Tuning.EphCone.Value;
            bool facing = false;
            // EphCone is an angle in degrees. The aim direction is tried first, then the body's
            // flattened forward.
            if (e.inputBank && Vector3.Angle(e.inputBank.aimDirection, toward) <= cone)
                facing = true;
            if (!facing && e.characterDirection)
            {
                // Heights are dropped so a target above or below still counts by heading.
                // Near-zero vectors, such as a target straight overhead, are skipped.
                Vector3 fwd = e.characterDirection.forward;
                fwd.y = 0f;
                Vector3 flat = toward;
                flat.y = 0f;
                if (fwd.sqrMagnitude > 0.01f && flat.sqrMagnitude > 0.01f && Vector3.Angle(fwd, flat) <= cone)
                    facing = true;
            }
            if (!facing && !attention)
                return false;
            // Within 4 units no sight ray is cast.
            return dist < 4f || Combat.Visible(from, itachi.corePosition);
        }

        /// <summary>Every watcher, nearest first, capped at Tuning.EphMaxVictims.</summary>
        public static List<CharacterBody> Gather(CharacterBody itachi, bool server)
        {
            List<CharacterBody> list = new List<CharacterBody>();
            if (!itachi)
                return list;
            foreach (CharacterBody e in CharacterBody.readOnlyInstancesList)
                if (Watching(e, itachi, server, out _))
                    list.Add(e);
            // Comparing squared distances gives the same nearest-first order without square roots.
            list.Sort((a, b) => (a.corePosition - itachi.corePosition).sqrMagnitude.CompareTo((b.corePosition - itachi.corePosition).sqrMagnitude));
            // At least one watcher is kept. With a cap of 5 and 8 watchers, only the 5 nearest
            // remain.
            int max = Mathf.Max(1, Tuning.EphMaxVictims.Value);
            if (list.Count > max)
                list.RemoveRange(max, list.Count - max);
            return list;
        }

        /// <summary>
        /// Passing server = false means AI attention is ignored here, so only facing counts. The
        /// walk stops at the first match.
        /// </summary>
        public static bool AnyWatching(CharacterBody itachi)
        {
            if (!itachi)
                return false;
            foreach (CharacterBody e in CharacterBody.readOnlyInstancesList)
                if (Watching(e, itachi, false, out _))
                    return true;
            return false;
        }

        // The body's extent from its enabled hurt boxes (first 24), falling back to the main hurt box.
        public static Bounds Bounds(CharacterBody b)
        {
            // A null body yields a unit box at the world origin.
            if (!b)
                return new Bounds(Vector3.zero, Vector3.one);
            HurtBoxGroup group = b.hurtBoxGroup;
            bool any = false;
            // This half-unit box around the core only survives if no hurt box bounds are found.
            Bounds bb = new Bounds(b.corePosition, Vector3.one * 0.5f);
            if (group && group.hurtBoxes != null)
            {
                // Only the first 24 array slots are examined, and disabled boxes still use up
                // slots.
                for (int i = 0; i < group.hurtBoxes.Length && i < 24; i++)
                {
                    HurtBox hb = group.hurtBoxes[i];
                    if (!hb || !hb.collider || !hb.collider.enabled)
                        continue;
                    if (!any) { bb = hb.collider.bounds; any = true; }
                    else bb.Encapsulate(hb.collider.bounds);
                }
            }
            if (!any && b.mainHurtBox && b.mainHurtBox.collider)
                bb = b.mainHurtBox.collider.bounds;
            return bb;
        }

        public static Vector3 Head(CharacterBody b)
        {
            if (!b)
                return Vector3.zero;
            Bounds bb = Bounds(b);
            // The head point is 70% of the way from the centre up to the top of the bounds.
            return new Vector3(bb.center.x, Mathf.Lerp(bb.center.y, bb.max.y, 0.7f), bb.center.z);
        }

        public static Vector3 Centre(CharacterBody b)
        {
            if (!b)
                return Vector3.zero;
            return Bounds(b).center;
        }

        public static float Size(CharacterBody b)
        {
            if (!b)
                return 1f;
            // Half the bounds diagonal, clamped to 0.6–6. A 1×2×1 box has a diagonal of about
            // 2.45, giving about 1.22.
            return Mathf.Clamp(Bounds(b).size.magnitude * 0.5f, 0.6f, 6f);
        }
    }

    // ================================================================
    // EPHEMERAL - castable only while some enemy is watching Itachi.
    // ================================================================
    public class EphemeralSkillDef : SkillDef
    {
        /// <summary>
        /// Per-slot cache of the watch gate: the owner body, the next rescan time and the last
        /// result.
        /// </summary>
        class Data : BaseSkillInstanceData
        {
            public CharacterBody body;
            public float next;
            public bool ok;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill s)
        {
            IllusionView.Warm(2);
            return new Data { body = s.GetComponent<CharacterBody>() };
        }

        /// <summary>
        /// Both the execute check and the readiness check include the watch gate.
        /// </summary>
        public override bool CanExecute(GenericSkill s) { return Has(s) && base.CanExecute(s); }
        public override bool IsReady(GenericSkill s) { return base.IsReady(s) && Has(s); }

        // The gate is cached 150ms: the scan walks every body with a sight ray per watcher, and IsReady is polled
        // every frame.
        static bool Has(GenericSkill s) { Data d = s.skillInstanceData as Data; if (d == null || !d.body) return true; if (Time.time >= d.next) { d.next = Time.time + 0.15f; d.ok = Eph.AnyWatching(d.body); } return d.ok; }
    }

    // ---- The cast -----------------------------------------------------------
    // It holds for the AIM ACQUIRE, then COMMITS.
    public sealed class EphemeralCast : BaseSkillState
    {
        private bool begun;
        private Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            // Aim mode outlasts the cast by 0.3s, and the poses by 0.35s.
            this.StartAimMode(Eph.CastTime + 0.30f, false);
            CharVisual v = CharVisual.Find(base.characterBody);
            if (v)
            {
                PointPose.Raise(v, base.characterBody, Eph.CastTime + 0.35f);
                FingerPose.Raise(v, Eph.CastTime + 0.35f);
            }
            Snd.Sfx("EphCast", base.gameObject);
            Lines.Say(base.characterBody, "eph", Lines.Ephemeral, 1);
            Combat.Trace?.Invoke("EPH_CAST authority=" + base.isAuthority + " server=" + NetworkServer.active);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The begun flag makes the server start the effect only once, at the first fixed step
            // past Acquire (0.12s).
            if (NetworkServer.active && !begun && base.fixedAge >= Eph.Acquire)
            {
                begun = true;
                EphemeralServer.Begin(base.characterBody);
            }
            // Only the authority leaves the state, at CastTime (0.55s).
            if (base.isAuthority && base.fixedAge >= Eph.CastTime)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            CharVisual v = CharVisual.Find(base.characterBody);
            if (v && gest != null) v.EndGesture(gest, 0.18f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
