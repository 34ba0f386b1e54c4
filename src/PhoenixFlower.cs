/*
 * Runs a ranged skill that fires a volley of homing flames, each carrying a shuriken. On the
 * authority, PhoenixFlower picks targets in an aim cone, a seed and an aim point, and writes them
 * to other peers through OnSerialize/OnDeserialize. Every instance running the state calls
 * PhoenixVolley.Launch at the release fraction with that same data. The volley steers each flame
 * along a quadratic Bezier curve that is re-aimed every tick, while its shuriken rides ahead of
 * the flame or trails its path, then flies free; damage is dealt only where the network server is
 * active. OneClick and M1Gate time input and the primary skill, and PierceLine and FlameDie are
 * short visual fades.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    /// <summary>
    /// Draws a stretched beam from a to b that lasts life seconds. Its start slides 35% of the way
    /// toward b, its width shrinks to 30%, and its alpha falls off quadratically. For example, at c
    /// = 0.5 the start sits at 0.175 of the way, the width is 0.2 × 0.65 = 0.13, and alpha is
    /// multiplied by 0.25.
    /// </summary>
    public sealed class PierceLine : MonoBehaviour
    {
        public Vector3 a, b;
        public float width = 0.2f, life = 0.1f;
        /// <summary>
        /// A t0 of -1 means not yet initialised. The first LateUpdate caches the Renderer and the
        /// base tint, so the object needs a Renderer whose shared material has _TintColor.
        /// </summary>
        private float t0 = -1f; private Renderer r; private MaterialPropertyBlock mpb;
        private Color tint;
        private void LateUpdate()
        {
            if (t0 < 0f) { t0 = Time.time; r = GetComponent<Renderer>(); mpb = new MaterialPropertyBlock(); tint = r.sharedMaterial.GetColor("_TintColor"); }
            float c = (Time.time - t0) / life;
            if (c >= 1f) { Destroy(gameObject); return; }
            NightFx.Stretch(transform, Vector3.Lerp(a, b, c * 0.35f), b, width * (1f - c * 0.7f), Fx.Cam());
            var col = tint; col.a *= (1f - c) * (1f - c);
            // A property block overrides the tint for this renderer only, so the shared material
            // other beams use keeps its colour.
            mpb.SetColor("_TintColor", col); r.SetPropertyBlock(mpb);
        }
    }
    /// <summary>
    /// Decides whether a press should queue the next action. downSince is static, so every instance
    /// shares one hold timer, and a non-chained construction restarts it. A release latches
    /// released, so any later press returns true. A button held without a release counts only past
    /// the buffer, once held HoldMin seconds. For example, built unchained at 10.0 and held: false
    /// at 10.1, true from 10.22.
    /// </summary>
    public sealed class OneClick
    {
        public static float HoldMin = 0.22f;
        private static float downSince;
        /// <summary>
        /// wasDown starts true so a button already held at construction is not taken as a fresh
        /// press and keeps the shared start time.
        /// </summary>
        private bool released, wasDown = true;
        public OneClick(bool chained) { if (!chained) downSince = Time.fixedTime; }
        public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
        {
            if (!b.down) { released = true; wasDown = false; return false; }
            if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
            if (released) return true;
            return pastBuffer && Time.fixedTime - downSince >= HoldMin;
        }
    }
    /// <summary>
    /// Stores a per-body fixed time before which the primary is blocked. Set adds the component on
    /// first use. Open returns true with no body or no gate.
    /// </summary>
    public sealed class M1Gate : UnityEngine.MonoBehaviour
    {
        public float readyAt;
        public static void Set(RoR2.CharacterBody b, float fixedTime)
        {
            if (!b) return;
            var g = b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>();
            g.readyAt = fixedTime;
        }
        public static bool Open(RoR2.CharacterBody b)
        {
            var g = b ? b.GetComponent<M1Gate>() : null;
            return !g || Time.fixedTime >= g.readyAt;
        }
    }
    /// <summary>
    /// Adds the M1Gate check on top of the normal skill readiness.
    /// </summary>
    public sealed class HandsSkillDef : RoR2.Skills.SkillDef
    {
        public override bool CanExecute(RoR2.GenericSkill skillSlot)
        {
            return base.CanExecute(skillSlot) && M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
        }
    }
    public sealed class PhoenixFlower : BaseSkillState
    {
        /// <summary>
        /// Attack speed divides BaseDuration with a floor of 0.1, so the longest duration is 6.2 s.
        /// At attack speed 2, duration is 0.31 s and the release comes at 0.13 s.
        /// </summary>
        public static float BaseDuration = 0.62f, ReleaseFrac = 0.42f;
        public static float SealStartF = 2f, SealF = 13f, EndF = 24f, TailF = 33f;
        public static float ConeDeg = 22f;              // auto-aim cone
        public readonly List<RoR2.HurtBoxReference> targets = new List<RoR2.HurtBoxReference>();
        public Vector3 aimPoint;
        public Vector3 aimDir;
        public int seed;
        private float duration, release;
        private bool released;
        private Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            release = duration * ReleaseFrac;
            // Only the authority chooses aim, seed and targets; other peers receive them in
            // OnDeserialize, so the shared seed gives every peer the same flame spread.
            if (isAuthority)
            {
                var aim = GetAimRay();
                aimDir = aim.direction; seed = Random.Range(1, int.MaxValue);
                RaycastHit pt;
                // Aims at the raycast hit, or at full M2 range along the aim ray when nothing is
                // hit.
                aimPoint = Combat.AimHit(aim, characterBody, Tuning.M2Range.Value, out pt, true) ? pt.point : aim.origin + aim.direction * Tuning.M2Range.Value;
                foreach (var h in Pick(characterBody, aim)) targets.Add(RoR2.HurtBoxReference.FromHurtBox(h));
            }
            characterBody.SetAimTimer(duration + 1f);
            StartAimMode(duration + 0.3f);
            var v = CharVisual.Find(characterBody);
            // The gesture plays only if the clip exists. Its play time is 0.82 of the state's
            // duration, so hitFrac is ReleaseFrac / 0.82 ≈ 0.512, which puts the seal frame at the
            // moment Release fires.
            if (v && v.Anim && v.Anim["skl2_s"])
            {
                // seal_J cut: forming frame 13, seal complete frame 24, breath frames 24–33.
                gest = new Gesture
                {
                    commit = false, fullBodyWhenStill = true, clip = "skl2_s",
                    startF = SealStartF, endF = EndF, hitF = SealF,
                    hitFrac = ReleaseFrac / 0.82f, preEase = 1.2f,
                    tailF = TailF, tailSeconds = 0.22f / Mathf.Max(0.5f, attackSpeedStat),
                    playSeconds = duration * 0.82f, duration = duration * 0.82f + 0.32f,
                    fadeIn = 0.06f, fadeOut = 0.16f };
                v.PlayGesture(gest, 0.08f);
            }
            KatonVoice.Try(characterBody);
        }

        /// <summary>
        /// Scores every hurtbox in range inside the 22° cone (cos ≈ 0.927) that is visible from the
        /// aim origin or the body core. The score is (1 − dot) × 40 + distance × 0.01, so angle
        /// dominates. A target at 5° and 50 m scores ≈ 0.65, and one at 15° and 10 m scores ≈ 1.47,
        /// so the first is ranked ahead. The result is empty when nothing qualifies.
        /// </summary>
        public static List<RoR2.HurtBox> Pick(RoR2.CharacterBody b, Ray aim)
        {
            var scored = new List<KeyValuePair<float, RoR2.HurtBox>>();
            var cos = Mathf.Cos(ConeDeg * Mathf.Deg2Rad);
            var range = Tuning.M2Range.Value;
            foreach (var h in Combat.Around(b, b.corePosition, range))
            {
                var p = h.collider ? h.collider.bounds.center : h.transform.position;
                var toP = p - aim.origin;
                var d = toP.magnitude;
                // Points closer than 1 m are skipped, which also keeps the division by d away from
                // zero.
                if (d < 1f) continue;
                var dot = Vector3.Dot(toP / d, aim.direction);
                if (dot < cos) continue;
                if (!(Combat.Visible(aim.origin, p) || Combat.Visible(b.corePosition, p))) continue;
                scored.Add(new KeyValuePair<float, RoR2.HurtBox>((1f - dot) * 40f + d * 0.01f, h));
            }
            scored.Sort((x, y) => x.Key.CompareTo(y.Key));
            var tgs = new List<RoR2.HurtBox>();
            // The lowest scores come first. The count check follows each add, so the list keeps at
            // most M2Flames entries, but never fewer than one when any candidate scored.
            foreach (var kv in scored) { tgs.Add(kv.Value); if (tgs.Count >= Tuning.M2Flames.Value) break; }
            return tgs;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // released makes Release fire exactly once, on every peer running the state; only the
            // authority ends the state.
            if (!released && fixedAge >= release) { released = true; Release(); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void Release()
        {
            var v = CharVisual.Find(characterBody);
            var mouth = v && v.Mouth ? v.Mouth.position : characterBody.corePosition + Vector3.up * 0.45f;
            var tg = new List<RoR2.HurtBox>();
            // Dead or missing hurtboxes are dropped here; flames still number M2Flames and cycle
            // over whatever targets remain.
            foreach (var r in targets) { var h = r.ResolveHurtBox(); if (h) tg.Add(h); }
            PhoenixVolley.Launch(characterBody, mouth, aimDir, aimPoint, tg, seed, Tuning.M2Flames.Value);
            Snd.Sfx("ThrowFire", gameObject);
        }
        public override void OnExit()
        {
            var v = CharVisual.Find(characterBody);
            if (v && gest != null) v.EndGesture(gest, 0.16f);
            base.OnExit();
        }
        /// <summary>
        /// Until the volley leaves, only Skill priority or higher can interrupt; afterwards
        /// anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => released ? InterruptPriority.Any : InterruptPriority.Skill;
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // The write order must match OnDeserialize exactly. The target count is sent as a
            // byte.
            w.Write(aimPoint); w.Write(aimDir); w.Write(seed); w.Write((byte)targets.Count);
            foreach (var t in targets) { w.Write(t.rootObject); w.Write(t.hurtBoxIndexPlusOne); }
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            aimPoint = r.ReadVector3(); aimDir = r.ReadVector3(); seed = r.ReadInt32();
            int c = r.ReadByte(); targets.Clear();
            for (int i = 0; i < c; i++) targets.Add(new RoR2.HurtBoxReference { rootObject = r.ReadGameObject(), hurtBoxIndexPlusOne = r.ReadByte() });
        }
    }

    // Katon: on cast, 55% of the time, a voice line. Cooldown 5s per character.
    public static class KatonVoice
    {
        /// <summary>
        /// Keyed by body instance ID; entries are never removed. A missing entry reads as 0, so the
        /// first line can play once the clock passes 5 s.
        /// </summary>
        private static readonly Dictionary<int, float> last = new Dictionary<int, float>();
        public static void Try(RoR2.CharacterBody b)
        {
            if (!b) return;
            int id = b.GetInstanceID();
            last.TryGetValue(id, out float l);
            if (Time.time - l < Cooldown || Random.value > 0.55f) return;
            // The timestamp is recorded only when Voice reports success, so a line that didn't
            // play starts no cooldown.
            if (Snd.Voice(b, "Katon", 1.1f, false, -1, false)) last[id] = Time.time;
        }
        private const float Cooldown = 5f;
    }

    // Phoenix volley: per-flame quadratic bezier from the launch direction to the target,
    // re-aimed every tick to chase it. Shurikens fly along with the flames and go free on burst.
    public sealed class PhoenixVolley : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// These tuning values are static and shared by all volleys.
        /// </summary>
        public static float Speed = 40f, Lag = 0.07f, ShurikenSpeed = 62f, ShurikenFree = 22f;
        public static float FanDeg = 40f, CtrlFrac = 0.5f, FlameRadius = 0.45f, BlastRadius = 1.8f, MaxLife = 1.7f;
        public static bool AtHead = true;
        public static float Lead = 0.4f;
        public static float SteelSize = 0.7f, Tilt = 18f;
        /// <summary>
        /// Holds the state of one flame and its shuriken. pPrev and spPrev hold the previous tick
        /// for interpolation, and rp and rsp the last rendered positions. sIdx is -1 until the
        /// shuriken is first placed and otherwise its index into path. sStuckT is when the shuriken
        /// stopped.
        /// </summary>
        private sealed class Flame
        {
            public Vector3 p, v, pPrev, spPrev, rp, rsp, p0, dir0, lastGoal;
            public float speed, turn, age, life, sSpeed0, u = 0f;
            public bool hadTarget;     // the target was alive on some tick, so lastGoal holds its last position
            public RoR2.HurtBox target; public Vector3 aimPt;
            public bool burst, dead;
            public readonly List<Vector3> path = new List<Vector3>();
            public Vector3 sp, sv, sweepFrom;
            public bool sFree, sDone, hasSweepFrom; public int sIdx = -1; public float sAge, sFreeT, sStuckT = -1f, burstAt = -1f;
            public Transform vis; public Light light;
            public Transform sVis;
        }
        private readonly List<Flame> flames = new List<Flame>();
        /// <summary>
        /// One buffer is shared by every sweep, so only the first 16 hits of a cast are examined.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private RoR2.CharacterBody owner;
        private float t; private bool server;
        private int burstSounds, shurikenSounds, landed;
        private static float SScale => ItachiFx.ShurikenFit(AtHead ? SteelSize : 0.44f);

        /// <summary>
        /// Fans n flames across ±FanDeg yaw with up to ±4° jitter, tilted 5–15° upward, with odd
        /// flames 6° lower. For n = 3, frac is 0, 0.5, 1 and yaw is about −40, 0, 40. With n = 1,
        /// frac is 0.5, giving yaw near 0. Targets are dealt round-robin: 5 flames over 2 targets
        /// get 0,1,0,1,0. Using System.Random with the shared seed gives every peer the same fan.
        /// </summary>
        public static void Launch(RoR2.CharacterBody owner, Vector3 mouth, Vector3 aimDir, Vector3 aimPoint,
                                  List<RoR2.HurtBox> targets, int seed, int n)
        {
            var go = new GameObject("ItachiPhoenixVolley");
            var v = go.AddComponent<PhoenixVolley>();
            v.owner = owner; v.server = UnityEngine.Networking.NetworkServer.active;
            var rnd = new System.Random(seed);
            var f = aimDir.normalized;
            // When aim is vertical the cross product vanishes, so world right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, f).normalized; if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            Vector3 up = Vector3.Cross(f, right);
            for (int i = 0; i < n; i++)
            {
                var fl = new Flame();
                float frac = n > 1 ? i / (n - 1f) : .5f;
                float yaw = Mathf.Lerp(-FanDeg, FanDeg, frac) + (float)(rnd.NextDouble() - .5) * 8f;
                float pitch = 5f + (float)rnd.NextDouble() * 10f - (i % 2) * 6f; // skyward draw
                Vector3 dir = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right) * f;
                fl.p = mouth + f * 0.25f;
                fl.speed = Speed * (0.9f + (float)rnd.NextDouble() * 0.2f);
                fl.v = dir * fl.speed;
                fl.turn = 3.2f + (float)rnd.NextDouble() * 0.8f;
                fl.target = targets.Count > 0 ? targets[i % targets.Count] : null;
                fl.aimPt = aimPoint + new Vector3((float)rnd.NextDouble() - .5f, (float)rnd.NextDouble() - .5f, (float)rnd.NextDouble() - .5f) * 1.6f;
                // life is the time to cover M2 range at this flame's speed.
                fl.p0 = fl.p; fl.dir0 = dir; fl.life = Tuning.M2Range.Value / fl.speed;
                fl.sp = fl.p; fl.rp = fl.rsp = fl.pPrev = fl.spPrev = fl.p;
                v.Build(fl, i); v.flames.Add(fl);
            }
        }

        /// <summary>
        /// The shuriken is a sibling of the flame under the volley root, so detaching a burst flame
        /// leaves it in place.
        /// </summary>
        private void Build(Flame f, int i)
        {
            var flameGo = new GameObject("flame" + i); flameGo.transform.SetParent(transform, false);
            flameGo.transform.position = f.p; f.vis = flameGo.transform;
            var lg = new GameObject("light"); lg.transform.SetParent(flameGo.transform, false);
            f.light = lg.AddComponent<Light>(); f.light.type = LightType.Point; f.light.range = 3.6f;
            f.light.intensity = 1.4f; f.light.color = new Color(1f, .55f, .2f); f.light.shadows = LightShadows.None;
            var steel = ItachiFx.ShurikenMesh(out var dmat);
            var sobj = new GameObject("shuriken" + i); sobj.transform.SetParent(transform, false);
            var sf = sobj.AddComponent<MeshFilter>(); sf.sharedMesh = steel;
            var sr = sobj.AddComponent<MeshRenderer>();
            sr.sharedMaterial = AtHead ? PhoenixFx.SteelMat(dmat) : dmat;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sobj.transform.localScale = Vector3.one * SScale;
            f.sVis = sobj.transform; sobj.transform.position = f.p;
        }

        private void FixedUpdate()
        {
            var dt = Time.fixedDeltaTime; t += dt;
            bool any = false;
            foreach (var f in flames)
            {
                if (f.dead) continue; any = true;
                // Saves last tick's positions for LateUpdate interpolation.
                f.pPrev = f.p; f.spPrev = f.sp;
                // ---- flame: quadratic bezier toward the target the whole way ----
                if (!f.burst)
                {
                    f.age += dt;
                    bool tOk = f.target && f.target.healthComponent && f.target.healthComponent.alive;
                    if (tOk) { f.lastGoal = f.target.collider ? f.target.collider.bounds.center : f.target.transform.position; f.hadTarget = true; }
                    // Chases the live target's centre. If the target dies, it keeps the last known
                    // spot. A flame that never had a live target goes to its jittered aim point.
                    Vector3 goal = f.hadTarget ? f.lastGoal : f.aimPt;
                    float dist = (goal - f.p0).magnitude;
                    // The control point lies along the launch direction at half the goal distance.
                    // Rebuilding it each tick bends the curve as the goal moves.
                    Vector3 ctrl = f.p0 + f.dir0 * (dist * CtrlFrac);
                    // u advances at constant arc speed: B'(u) = 2(1-u)(C-p0) + 2u(goal-C)
                    Vector3 dBdu = 2f * (1f - f.u) * (ctrl - f.p0) + 2f * f.u * (goal - ctrl);
                    // The step in u is speed·dt / |B′(u)|. At speed 40 and a 0.02 s step the flame
                    // should move 0.8 m, so if |B′| is 20, u grows by 0.04. The floor of 1 keeps a
                    // tiny derivative from making u jump.
                    f.u = Mathf.Min(1f, f.u + f.speed * dt / Mathf.Max(1f, dBdu.magnitude));
                    float om = 1f - f.u;
                    var next = om * om * f.p0 + 2f * om * f.u * ctrl + f.u * f.u * goal;
                    var step = next - f.p;
                    // Velocity is taken only from a real step, so a flame that barely moved keeps
                    // its last heading.
                    if (step.sqrMagnitude > 1e-6f) f.v = step / dt;
                    if (Sweep(f.p, step, FlameRadius, out var hp, out var hb))
                    { f.p = hp; Burst(f, hb); }
                    else f.p = next;
                    f.path.Add(f.p);
                    // A flame also bursts on reaching the goal, on exceeding range-based life, or
                    // at MaxLife 1.7 s. The target counts only if still alive.
                    if (!f.burst && (f.u >= 1f || f.age >= f.life || f.age >= MaxLife)) Burst(f, tOk ? f.target : null);
                }
                // ---- shuriken: ride ahead of the flame or trail its path, then fly free ----
                f.sAge += dt;
                if (f.sDone)
                {
                    // A finished shuriken retires its flame 1.2 s later, the same moment
                    // LateUpdate removes its visual.
                    if (f.sStuckT >= 0f && t - f.sStuckT > 1.2f) f.dead = true;
                }
                else if (!f.sFree && AtHead)
                {
                    var dir = f.v.sqrMagnitude > 0.01f ? f.v.normalized : f.dir0;
                    var want = f.p + dir * Lead;
                    // On the first placement there is no previous position, so the flame's
                    // velocity stands in.
                    if (f.sIdx >= 0) f.sv = (want - f.sp) / dt; else f.sv = f.v;
                    f.sp = want; f.sIdx = 0;
                    if (f.burst) // flame burst: release the shuriken parallel to the flame's flight
                    { f.sFree = true; f.sFreeT = t; f.sSpeed0 = f.speed; f.sv = dir * f.sSpeed0; f.sweepFrom = f.p; f.hasSweepFrom = true; }
                }
                else if (!f.sFree)
                {
                    // Lag is converted to ticks: 0.07 / 0.02 rounds to 4. Early on the index is
                    // negative, so the shuriken stays unplaced and hidden. After a burst it walks
                    // one path entry per tick to catch up.
                    int lag = Mathf.RoundToInt(Lag / dt);
                    int idx = f.burst ? f.sIdx + 1 : f.path.Count - 1 - lag;
                    if (idx >= 0 && idx < f.path.Count)
                    {
                        var np = f.path[idx];
                        if (f.sIdx >= 0) f.sv = (np - f.sp) / dt;
                        f.sp = np; f.sIdx = idx;
                    }
                    // Once it reaches the last path point it goes free, using its tracked speed if
                    // above 1 m/s, else the flame's.
                    if (f.burst && f.sIdx >= f.path.Count - 1)
                    { f.sFree = true; f.sFreeT = t;
                        f.sSpeed0 = f.sv.sqrMagnitude > 1f ? f.sv.magnitude : f.speed;
                        f.sv = (f.sv.sqrMagnitude > 1f ? f.sv.normalized : f.v.normalized) * f.sSpeed0; }
                }
                else
                {
                    // Speed eases from the release speed to ShurikenSpeed over 0.12 s with
                    // smoothstep.
                    f.sv = f.sv.normalized * Mathf.Lerp(f.sSpeed0, ShurikenSpeed,
                        Mathf.SmoothStep(0f, 1f, (t - f.sFreeT) / 0.12f));
                    var sStep = f.sv * dt;
                    var sFrom = f.hasSweepFrom ? f.sweepFrom : f.sp;
                    // On the first free tick the sweep starts at the flame's position, so the Lead
                    // gap is covered too.
                    var sTo = f.hasSweepFrom ? f.sp + sStep - sFrom : sStep;
                    f.hasSweepFrom = false;
                    if (Sweep(sFrom, sTo, 0.3f, out var sp, out var sh))
                    { f.sp = sp; ShurikenHit(f, sh); }
                    else f.sp += sStep;
                    // Free flight lasts 22 / 62 ≈ 0.35 s; after that the shuriken halts where it
                    // is and fades.
                    if (!f.sDone && t - f.sFreeT > ShurikenFree / ShurikenSpeed) { f.sDone = true; f.sStuckT = t; }
                }
            }
            // Six seconds is a hard cap on the volley's life.
            if (!any || t > 6f) Destroy(gameObject);
        }

        /// <summary>
        /// Sphere-casts the step and keeps the nearest valid hit. Hurtboxes count only if
        /// Combat.Target accepts them for the owner, and other colliders only if non-trigger and on
        /// the world layer. A zero-distance hit, meaning overlap at the start, reports the start
        /// point.
        /// </summary>
        private bool Sweep(Vector3 p, Vector3 step, float r, out Vector3 hitPoint, out RoR2.HurtBox hb)
        {
            hitPoint = p; hb = null;
            float d = step.magnitude;
            if (d < 0.0001f) return false;
            var dir = step / d;
            var n = Physics.SphereCastNonAlloc(p, r, dir, hits, d,
                RoR2.LayerIndex.world.mask | RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            float best = float.MaxValue; bool any = false;
            for (int i = 0; i < n; i++)
            {
                var hi = hits[i]; if (!hi.collider) continue;
                var h = hi.collider.GetComponent<RoR2.HurtBox>();
                if (h)
                {
                    if (!owner || !Combat.Target(h, owner)) continue;
                }
                else if (hi.collider.isTrigger || ((1 << hi.collider.gameObject.layer) & RoR2.LayerIndex.world.mask) == 0) continue;
                if (hi.distance < best) { best = hi.distance; hb = h; hitPoint = hi.distance > 0 ? p + dir * hi.distance : p; any = true; }
            }
            return any;
        }

        private void Burst(Flame f, RoR2.HurtBox hb)
        {
            // Repeat calls return early, so damage and effects happen once per flame.
            if (f.burst) return;
            f.burst = true; f.burstAt = t;
            // Only the server deals blast damage; every peer plays the effects.
            if (server && owner)
            {
                Combat.Source = "M2.flame";
                Combat.Blast(owner, f.p, BlastRadius, Tuning.M2FlameDamage.Value, Tuning.M2Proc.Value, 300f,
                    RoR2.DamageType.Generic, null, null, 0.2f, RoR2.DamageSource.Secondary, true);
            }
            PhoenixFx.Impact(f.p, f.v.normalized, hb != null, landed == 0 && hb != null);
            if (hb != null) landed++;
            // Burst sounds are capped at three per volley.
            if (burstSounds < 3 && owner) { burstSounds++; Snd.Sfx("HitFire", owner.gameObject); }
            // The flame visual is detached and given FlameDie, so it fades on its own. Clearing
            // vis stops LateUpdate from moving it and keeps OnDestroy from removing it.
            if (f.vis) { f.vis.gameObject.AddComponent<FlameDie>(); f.vis.SetParent(null, true); f.vis = null; }
        }

        private void ShurikenHit(Flame f, RoR2.HurtBox hb)
        {
            f.sDone = true; f.sStuckT = t;
            // Only a hurtbox hit on the server deals damage; a world hit just stops the shuriken,
            // though it still plays the capped sound.
            if (hb && server && owner)
            {
                Combat.Source = "M2.shuriken";
                Combat.Deal(owner, hb, f.sp, Tuning.M2ShurikenDamage.Value, Tuning.M2Proc.Value, owner.RollCrit(),
                    f.sv.normalized * 200f, RoR2.DamageType.Generic, null, RoR2.DamageColorIndex.Default, RoR2.DamageSource.Secondary);
            }
            if (hb) { ItachiFx.Impact(f.sp, false, (int)(t * 1000) + flames.IndexOf(f)); PhoenixFx.Sparks(f.sp, -f.sv.normalized, 8); }
            if (shurikenSounds < 3 && owner) { shurikenSounds++; Snd.Sfx("KunaiHit", owner.gameObject); }
            // Stick the shuriken to the struck body.
            if (hb && f.sVis) f.sVis.SetParent(hb.transform, worldPositionStays: true);
        }

        private void LateUpdate()
        {
            var cam = Fx.Cam(); var now = Time.time;
            // This is the fraction of a fixed step elapsed since the last physics tick. At a 0.02
            // s step, 0.015 s past fixedTime gives a = 0.75.
            float a = Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(1e-4f, Time.fixedDeltaTime));
            foreach (var f in flames)
            {
                if (f.vis)
                {
                    var p = Vector3.Lerp(f.pPrev, f.p, a); var vd = f.v.normalized;
                    // The trail runs from the last rendered point to the new one, so it has no
                    // gaps between frames.
                    PhoenixFx.Trail(f.rp, p, vd, f.speed); f.rp = p;
                    f.vis.position = p;
                    PhoenixFx.Head(p, vd, 0.88f + 0.12f * Mathf.Sin(now * 37f + f.speed));
                    f.light.intensity = 1.5f + 0.4f * Mathf.Sin(now * 29f + f.turn);
                }
                if (f.sVis)
                {
                    // A finished shuriken is no longer positioned here: it either moves with the
                    // body it is parented to, or stays where it halted.
                    var sp = f.sDone ? f.sp : Vector3.Lerp(f.spPrev, f.sp, a);
                    if (!f.sDone) f.sVis.position = sp;
                    // Stays hidden until first placed, so a trailing shuriken doesn't appear at
                    // the mouth.
                    f.sVis.gameObject.SetActive(f.sIdx >= 0 || f.sFree || f.sDone);
                    var sd = f.sv.sqrMagnitude > 0.01f ? f.sv.normalized : f.v.sqrMagnitude > 0.01f ? f.v.normalized : Vector3.forward;
                    if (!f.sDone)
                    {
                        // roll-spin around the flight direction
                        var rot = ItachiFx.ShurikenFlat(sd, now * PhoenixFx.SpinDegPerSec + f.turn * 50f);
                        if (AtHead && Tilt != 0f)
                        { var tilt = Vector3.Cross(Vector3.up, sd);
                            if (tilt.sqrMagnitude > 0.0001f) rot = Quaternion.AngleAxis(-Tilt, tilt.normalized) * rot; }
                        f.sVis.rotation = rot;
                    }
                    if (AtHead && !f.sDone && f.sVis.gameObject.activeSelf)
                        PhoenixFx.RimGlint(sp, f.sVis.rotation, SteelSize * 0.5f, cam);
                    f.rsp = sp;
                    if (f.sDone && f.sStuckT >= 0f)
                    {
                        // The scale stays at 1 until fade ≈ 0.57 (about 0.69 s), then shrinks to
                        // 0.4 at 1.2 s, where the object is destroyed.
                        // Divided by the parent's scale relative to this one's, so a shuriken stuck in a
                        // scaled hurtbox keeps its size.
                        Vector3 ps = f.sVis.parent.lossyScale, own = transform.lossyScale;
                        float fade = (t - f.sStuckT) / 1.2f; f.sVis.localScale = new Vector3(own.x / ps.x, own.y / ps.y, own.z / ps.z) * SScale * Mathf.Clamp01(1.4f - fade * 1.4f + .4f);
                        if (fade > 1f) { Destroy(f.sVis.gameObject); f.sVis = null; }
                    }
                }
            }
        }
        /// <summary>
        /// Shurikens stuck in bodies are no longer children of the volley, so they are destroyed
        /// explicitly.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var f in flames) { if (f.sVis) Destroy(f.sVis.gameObject); if (f.vis) Destroy(f.vis.gameObject); }
        }
    }

    // Fades out a burst flame's visuals.
    public sealed class FlameDie : UnityEngine.MonoBehaviour
    {
        private float t0 = -1f;
        private void LateUpdate()
        {
            if (t0 < 0f) t0 = Time.time;
            float c = (Time.time - t0) / 0.12f;
            foreach (Transform t in transform)
            {
                if (t.GetComponent<Renderer>() is MeshRenderer) t.localScale *= 0.8f;
            }
            var lit = GetComponentInChildren<Light>(); if (lit) lit.intensity *= 0.7f;
            if (c > 1f) foreach (Transform t in transform) if (!t.GetComponent<Light>()) t.gameObject.SetActive(false);
            if (Time.time - t0 > 0.3f) Destroy(gameObject);
        }
    }
}
