/*
 * Runs only on the server: it gathers the bodies a cast affects, sorts them into proximity groups
 * that each get one spawned lure figure, and for a timed window points each victim's AI at its
 * group's lure. Begin builds a host object and Setup does the grouping, placement and spawning.
 * FixedUpdate then works off the time elapsed since the cast: it redirects from FormStart,
 * releases once at BreakAt, then deals each shuriken's damage as its flight time passes. A flag
 * guards Release, so a lost caster, the window ending and destruction all lead to one cleanup that
 * clears lure targets and destroys the lures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object=UnityEngine.Object;

namespace ItachiMod
{
    public sealed class EphemeralServer : MonoBehaviour
    {
        CharacterBody caster;
        /// <summary>
        /// t0 is the fixed time of the cast and the zero for every window check; nextRedirect
        /// limits Redirect to one pass per 0.25 seconds.
        /// </summary>
        float t0, nextRedirect;
        /// <summary>
        /// released flips once, in Release, and gates both the redirect phase and the damage phase;
        /// crit is rolled once, so every shuriken of a cast shares it.
        /// </summary>
        bool released, crit;
        int nShur;
        /// <summary>
        /// A random base in [1, 2^20); each group's lure gets seed + gi * 977, a different value
        /// per group.
        /// </summary>
        int seed;
        readonly List<Victim> victims = new List<Victim>();
        readonly List<Group> groups = new List<Group>();
        /// <summary>
        /// Shuriken already resolved, keyed as victim index * 16 + shuriken index; victim 2,
        /// shuriken 3 gives 35. Pairs stay distinct while nShur is at most 16.
        /// </summary>
        readonly HashSet<long> dealt = new HashSet<long>();

        /// <summary>
        ///  Server side of Ephemeral: gathers the victims, groups them by proximity into a few figures,
        ///  steers each victim's AI onto its group's lure, then releases them and lands the shuriken
        ///  as they arrive.
        /// </summary>
        public static void Begin(CharacterBody caster)
        {
            // Without a live caster or a loaded lure prefab, nothing is gathered or counted.
            if (!NetworkServer.active || !caster || !IllusionLure.Prefab) return;
            var watchers = Eph.Gather(caster, true);
            Eph.Casts++;
            Eph.LastVictims = watchers.Count;
            Combat.Trace?.Invoke("EPH_SERVER victims=" + watchers.Count + " "
                + string.Join(",", watchers.Select(h => h.name.Replace("(Clone)", ""))));
            // With tracing on, log the nearby bodies the cast did not gather.
            if (Combat.Trace != null)
                foreach (var b in CharacterBody.readOnlyInstancesList)
                {
                    // Skips bodies already gathered, players, non-targets and the mod's own lures
                    // and decoys.
                    if (!b || watchers.Contains(b) || b.isPlayerControlled || !Combat.TargetBody(b, caster) || b.GetComponent<IllusionLure>() || b.GetComponent<CrowDecoy>())
                        continue;
                    var from = b.inputBank ? b.inputBank.aimOrigin : b.corePosition;
                    var toward = caster.corePosition - from;
                    // Only bodies within 10 units beyond EphRange are logged.
                    if (toward.magnitude > Tuning.EphRange.Value + 10f) continue;
                    // the body's current AI target, and how far its aim and facing are off the caster
                    string aiTarget = "none";
                    if (b.master) foreach (var o in b.master.GetComponents<RoR2.CharacterAI.BaseAI>()) if (o && o.currentEnemy != null && o.currentEnemy.gameObject) aiTarget = o.currentEnemy.gameObject.name;
                    float aim = b.inputBank ? Vector3.Angle(b.inputBank.aimDirection, toward) : -1f;
                    float face = 0f;
                    Vector3 fwd = b.characterDirection ? b.characterDirection.forward : Vector3.zero;
                    fwd.y = 0f; var dir = toward; dir.y = 0f;
                    // A value of -1 marks an angle that could not be measured: no input bank for
                    // aim, or no horizontal facing.
                    if (fwd.sqrMagnitude > 0.01f) face = Vector3.Angle(fwd, dir);
                    else face = -1f;
                    Combat.Trace(string.Format("EPH_MISS {0} d={1} aimAng={2} faceAng={3} aiTarget={4} los={5}",
                        b.name, toward.magnitude.ToString("0.0"), aim.ToString("0"), face.ToString("0"), aiTarget, Combat.Visible(from, caster.corePosition)));
                }
            // An empty gather is still counted as a cast above, but it creates no server object.
            if (watchers.Count == 0) return;
            // The fields are set before Setup, because Setup uses caster, seed and nShur when it
            // spawns lures.
            var s = new GameObject("ItachiEphemeralServer").AddComponent<EphemeralServer>();
            s.caster = caster;
            s.t0 = Time.fixedTime;
            s.crit = caster.RollCrit();
            s.nShur = Eph.ShurikenPer(watchers.Count);
            s.seed = UnityEngine.Random.Range(1, 1 << 20);
            s.Setup(watchers);
        }

        sealed class Victim
        {
            public CharacterBody b;
            public int group;
            public bool boss;
            /// <summary>
            /// The first AI target the body had when the cast began.
            /// </summary>
            public GameObject prev;
        }

        sealed class Group
        {
            public Vector3 spot;
            public float yaw;
            public GameObject lure;
            public HurtBox hb;
            public readonly List<Victim> members = new List<Victim>();
        }

        void Setup(List<CharacterBody> list)
        {
            foreach (var b in list)
            {
                var vv = new Victim { b = b, boss = Tsk.IsBoss(b) };
                // Nearby victims share a figure; a distant one gets its own while the figure cap allows.
                Group g = null;
                float best = float.MaxValue;
                foreach (var cand in groups)
                {
                    // Distance is measured to a group's first member, not to its centre.
                    float d = (cand.members[0].b.corePosition - b.corePosition).magnitude;
                    if (d < best) { best = d; g = cand; }
                }
                // Below the cap, a victim farther than GroupRadius from every group starts a new
                // one; once MaxFigures groups exist, a far victim joins the nearest group however
                // far away it is.
                if (g == null || (best > Eph.GroupRadius && groups.Count < Eph.MaxFigures)) { g = new Group(); groups.Add(g); }
                // Groups are only ever appended, so this index stays valid for Redirect, Release
                // and the damage loop.
                vv.group = groups.IndexOf(g);
                g.members.Add(vv);
                victims.Add(vv);
                if (b.master)
                    foreach (var ai in b.master.GetComponents<RoR2.CharacterAI.BaseAI>())
                        if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject)
                        {
                            vv.prev = ai.currentEnemy.gameObject;
                            break;
                        }
                // The deception lasts DeceiveSeconds past BreakAt, counted from now.
                Deception.Apply(b, caster, Eph.BreakAt + Tuning.DeceiveSeconds.Value, "ephemeral");
                // Bosses are not slowed.
                if (!vv.boss) b.AddTimedBuff(RoR2Content.Buffs.Slow50, Eph.Hesitate);
            }
            Eph.LastFigures = groups.Count;
            // Each group's figure stands between its victims and the caster, facing the victims.
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var g = groups[gi];
                Vector3 c = Vector3.zero;
                foreach (var vv in g.members) c += vv.b.footPosition;
                // members is never empty here, because a group is created only to receive a
                // victim.
                c /= g.members.Count;
                // The centroid is snapped down onto ground within 80 units when some is found;
                // otherwise the raw average stays.
                if (Combat.TryGround(c + Vector3.up * 0.5f, 80f, out var gp)) c = gp;
                float radius = 0f;
                foreach (var vv in g.members)
                {
                    var p = vv.b.footPosition; p.y = c.y;
                    // radius reaches the outer edge of the farthest member on the horizontal
                    // plane, adding half that member's size.
                    radius = Mathf.Max(radius, (p - c).magnitude + Eph.Size(vv.b) * 0.5f);
                }
                // Try spots toward the caster first, alternating sides per group, then sideways and behind.
                var toCaster = caster.footPosition - c; toCaster.y = 0f;
                if (toCaster.sqrMagnitude < 0.01f) toCaster = Vector3.forward;
                toCaster.Normalize();
                var lat = Vector3.Cross(Vector3.up, toCaster) * (gi % 2 == 0 ? 1f : -1f);
                var spot = c;
                bool clear = false;
                float gap = (caster.footPosition - c).magnitude;
                // pull is how far the figure stands from the centroid: at least radius + 2 or 45%
                // of the gap, but stopping 5 short of the caster and never under 1.5. With gap 20
                // and radius 3, max(5, 9) = 9, which lies inside [1.5, 15], so pull is 9. With gap
                // 4 and radius 3, max(5, 1.8) = 5 is clamped to the 1.5 ceiling, so pull is 1.5.
                float pull = Mathf.Clamp(Mathf.Max(radius + 2f, gap * 0.45f), 1.5f, Mathf.Max(1.5f, gap - 5f));
                foreach (var dir in new[] { (toCaster * 0.85f + lat * 0.5f).normalized, (toCaster * 0.85f - lat * 0.5f).normalized,
                        lat, -lat, (-toCaster * 0.85f + lat * 0.5f).normalized })
                {
                    var cand = c + dir * pull;
                    // Skip a spot behind a wall.
                    if (Physics.Linecast(c + Vector3.up * 1.6f, cand + Vector3.up * 1.6f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    // Take it only if there is ground near the group's own height.
                    if (Combat.TryGround(cand + Vector3.up * 1.5f, 6f, out var cg) && Mathf.Abs(cg.y - c.y) < 4f) { spot = cg; clear = true; break; }
                }
                // If no direction passed, ground 2.5 units to the side is tried; failing that, the
                // figure stands on the centroid itself.
                if (!clear && Combat.TryGround(c + lat * 2.5f + Vector3.up * 1.5f, 8f, out var lg)) spot = lg;
                g.spot = spot;
                var offV = c - spot; offV.y = 0f;
                // The figure faces from its spot back toward the centroid; when the two coincide
                // horizontally, yaw is 0.
                g.yaw = offV.sqrMagnitude > 0.01f ? Quaternion.LookRotation(offV).eulerAngles.y : 0f;
                // One lure per group.
                g.lure = IllusionLure.ServerSpawn(caster, g.spot, g.yaw, seed + gi * 977, nShur,
                    g.members.Select(x => x.b).ToArray());
                var lc = g.lure ? g.lure.GetComponent<CharacterBody>() : null;
                // A failed spawn leaves lure null, and Redirect then skips that group. A lure
                // without a body is still targeted, only without a hurt box.
                g.hb = lc ? lc.mainHurtBox : null;
            }
            Combat.Trace?.Invoke("EPH_SERVER figures=" + groups.Count + " shuriken/victim=" + nShur);
        }

        void Redirect()
        {
            // left is the time remaining until BreakAt; enemyAttention is raised to at least that
            // value and never lowered.
            float t = Time.fixedTime - t0, left = Eph.BreakAt - t;
            foreach (var vv in victims)
            {
                // Dead or AI-less victims are skipped on each pass but stay in the list.
                if (!vv.b || !vv.b.healthComponent || !vv.b.healthComponent.alive || !vv.b.master) continue;
                // A boss is steered onto the lure only until BossRedirect.
                if (vv.boss && t > Eph.BossRedirect) continue;
                var g = groups[vv.group];
                if (!g.lure) continue;
                foreach (var ai in vv.b.master.GetComponents<RoR2.CharacterAI.BaseAI>())
                    if (ai && ai.currentEnemy != null)
                    {
                        // The target is reassigned only when it differs, so repeat passes change
                        // nothing but attention.
                        if (ai.currentEnemy.gameObject != g.lure)
                        {
                            ai.currentEnemy.gameObject = g.lure;
                            if (g.hb) ai.currentEnemy.bestHurtBox = g.hb;
                        }
                        ai.enemyAttention = Mathf.Max(ai.enemyAttention, left);
                    }
            }
        }

        void Release(string why)
        {
            if (released) return;
            released = true;
            foreach (var vv in victims)
            {
                if (!vv.b || !vv.b.master) continue;
                // Only targets still pointing at this victim's lure, or at a destroyed object, are
                // cleared; an AI that picked something else keeps its target.
                foreach (var ai in vv.b.master.GetComponents<RoR2.CharacterAI.BaseAI>())
                    if (ai && ai.currentEnemy != null && (ai.currentEnemy.gameObject == groups[vv.group].lure || !ai.currentEnemy.gameObject))
                    {
                        ai.currentEnemy.gameObject = null;
                        ai.enemyAttention = 0f;
                    }
            }
            foreach (var g in groups) if (g.lure) NetworkServer.Destroy(g.lure);
            Combat.Trace?.Invoke("EPH_SERVER release " + why + " age=" + (Time.fixedTime - t0).ToString("0.00"));
        }

        void FixedUpdate()
        {
            float t = Time.fixedTime - t0;
            if (!caster || !caster.healthComponent || !caster.healthComponent.alive)
            {
                Release("caster gone");
                Destroy(gameObject);
                return;
            }
            // Redirect starts at FormStart and repeats every 0.25 seconds until the release.
            if (!released && t >= Eph.FormStart && Time.fixedTime >= nextRedirect)
            {
                nextRedirect = Time.fixedTime + 0.25f;
                Redirect();
            }
            // At BreakAt the victims are released, then each shuriken lands when its flight time is up.
            if (!released && t >= Eph.BreakAt) Release("window");
            if (!released) return;
            // Each shuriken carries an equal share of the damage; EphDamage 6 split over 3
            // shuriken deals 2 per hit.
            float per = Tuning.EphDamage.Value / nShur;
            bool active = false;
            for (int i = 0; i < victims.Count; i++)
                for (int k = 0; k < nShur; k++)
                {
                    long key = i * 16L + k;
                    if (dealt.Contains(key)) continue;
                    // A shuriken whose flight time has not passed keeps the object alive for
                    // another tick.
                    if (t < Eph.BreakAt + Eph.Flight(k)) { active = true; continue; }
                    // The pair is marked dealt before the checks, so a dead or missing victim uses
                    // up the shuriken rather than retrying it.
                    dealt.Add(key);
                    var victim = victims[i].b;
                    if (!victim || !victim.healthComponent || !victim.healthComponent.alive) continue;
                    var hb = victim.mainHurtBox;
                    if (!hb) continue;
                    Combat.Source = "Ephemeral.shuriken" + (k + 1);
                    var hp = Eph.Centre(victim);
                    // The offset is flattened so the push is horizontal; a victim standing
                    // directly over the spot gets no push.
                    var away = hp - groups[victims[i].group].spot; away.y = 0f;
                    // knocked away from the group's figure
                    if (Combat.Deal(caster, hb, hp, per, Tuning.EphProc.Value, crit, away.sqrMagnitude > 0.01f ? away.normalized * 150f : Vector3.zero,
                            DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special))
                        Eph.Hits++;
                }
            // Once every victim-shuriken pair is resolved the object goes away, and OnDestroy then
            // finds released already set.
            if (!active) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Covers destruction before the window ends, so the lures are removed and the targets
            // cleared.
            if (!released) Release("destroyed");
        }
    }
}
