/*
 * Pooled crow visuals: each static spawner takes crows from one lazily created Crows object
 * through Get, fills their flight parameters from a seeded System.Random, and hands them to Start,
 * which switches them on and places them. LateUpdate then moves every active crow by its mode. It
 * turns the crow along its motion or tumbles it, cycles its mesh through ItachiFx.CrowMeshes, and
 * scales it to fade in and out. A crow is retired once its elapsed fraction of life reaches 1.
 * Release turns an anchor's orbiters into the burst mode, and Active counts crows that are
 * switched on.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // A murder of crows. One pooled instance lives under DontDestroyOnLoad; every crow is a small
    // child GameObject with a MeshFilter and MeshRenderer, reused once its flight ends.
    //
    // Modes:
    //   0 travel    eases from `from` to `goal` along a shallow arch
    //   1 burst     lifts off with drag and fades
    //   2 vortex    circles `from`, spiralling inward while the height eases toward `goal`
    //   3 blown     thrown outward, tumbling briefly, then turning into its flight direction
    //   4 orbit     circles an anchor transform while it exists
    public sealed class Crows : MonoBehaviour
    {
        /// <summary>
        /// Created by Instance on first use. Unity's overloaded bool test treats a destroyed object
        /// as missing, so a destroyed pool is rebuilt on the next spawn.
        /// </summary>
        static Crows inst;
        sealed class Crow
        {
            public Transform t;
            public MeshFilter mf;
            public Renderer r;
            /// <summary>
            /// p is the current position. v is the velocity used by modes 1 and 3. from and goal
            /// are the endpoints in mode 0, and in mode 2 they are the centre and the settling
            /// height.
            /// </summary>
            public Vector3 p, v, goal, from;
            /// <summary>
            /// t0 is the start time and life is the duration in seconds. phase and rate drive mesh
            /// frame cycling in frames per second. scale is the base size before fading.
            /// </summary>
            public float t0, life, phase, rate, scale;
            public float a0, w, r0, h0;         // angle, angular rate, radius, height
            public int mode;
            public bool on;
            public Transform anchor;            // mode 4 (orbit): circle this while it stays on
        }

        /// <summary>
        /// Caps the pool size (all.Count), not Active. When the pool is full and every crow is on,
        /// Get returns null and spawners stop early.
        /// </summary>
        public static int MaxActive = 84;  // hard cap on pooled crows
        public static int Active;

        /// <summary>
        /// Crows are never removed from this list. Free ones are found by a linear scan for on ==
        /// false.
        /// </summary>
        readonly List<Crow> all = new List<Crow>();

        // ---------------- public API ----------------

        // vortex: crows circle `foot`, spiralling inward and settling toward a point above it
        public static void Vortex(Vector3 foot, int n, float time, int seed, float radius = 3.4f, float height = 4.2f, float size = 1f)
        {
            var rng = new System.Random(seed);
            // Even seeds give a positive angular rate and odd seeds a negative one, so every crow
            // in one vortex turns the same way.
            float sign = (seed & 1) == 0 ? 1f : -1f;
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                c.from = foot;
                c.goal = foot + Vector3.up * (0.3f + (float)rng.NextDouble() * 1.4f);
                // 2.39996 rad is about the golden angle (137.5°). Successive crows land roughly
                // that far apart around the circle, plus up to 0.5 rad of jitter.
                c.a0 = (float)(i * 2.39996 + rng.NextDouble() * 0.5);   // golden-angle spread, deterministic
                c.w = sign * (7.5f + (float)rng.NextDouble() * 3f);
                c.r0 = radius * (0.7f + (float)rng.NextDouble() * 0.6f);
                // Height is spread between 1.4 and height. The default 4.2 gives 1.4 to 4.2 above
                // the foot.
                c.h0 = 1.4f + (float)rng.NextDouble() * (height - 1.4f);
                // Each life is 72–100% of time, so crows drop out at staggered moments rather than
                // together.
                c.life = time * (0.72f + 0.28f * (float)rng.NextDouble());
                c.t0 = Time.time;
                c.mode = 2;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 16f + (float)rng.NextDouble() * 6f;
                c.scale = (0.52f + (float)rng.NextDouble() * 0.20f) * size;
                // Places the crow on its starting circle. The first LateUpdate frame adds 0.1 to
                // the radius, so there is a small outward step.
                c.p = foot + new Vector3(Mathf.Cos(c.a0), 0f, Mathf.Sin(c.a0)) * c.r0 + Vector3.up * c.h0;
                Start(c);
            }
        }

        // detonation scatter: n crows forced outward+up with a little tumble, then they go
        public static void Blown(Vector3 at, int n, float speed, int seed, float size = 1f)
        {
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                // outward and upward, spread around `at`
                float ang = (float)(i * 2.39996 + rng.NextDouble());
                float el = 0.15f + (float)rng.NextDouble() * 0.75f;
                // Elevation is 0.15–0.9 before normalising. For example, el 0.5 aims about 26.6°
                // above horizontal.
                Vector3 dir = new Vector3(Mathf.Cos(ang), el, Mathf.Sin(ang)).normalized;
                c.p = at + dir * (0.6f + (float)rng.NextDouble() * 1.2f);
                c.v = dir * speed * (0.65f + (float)rng.NextDouble() * 0.7f);
                c.t0 = Time.time;
                c.life = 1.5f + (float)rng.NextDouble() * 0.8f;
                c.mode = 3;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 20f + (float)rng.NextDouble() * 8f;
                c.scale = (0.55f + (float)rng.NextDouble() * 0.25f) * size;
                // In this mode a0 and w are in degrees and degrees per second (up to ±700), which
                // LateUpdate feeds straight into Quaternion.Euler. The vortex uses radians
                // instead.
                c.w = ((float)rng.NextDouble() - 0.5f) * 1400f;   // tumble about their own axis (used in mode 3 only)
                c.a0 = (float)rng.NextDouble() * 360f;
                Start(c);
            }
        }

        // `n` crows circling a transform at `height` for as long as it stays on (Release ends them).
        // Visual only; same pool budget as the other flights.
        public static void Orbit(Transform anchor, int n, int seed, float radius = 1.5f, float height = 2.7f)
        {
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                c.anchor = anchor;
                // Evenly spaced around the circle before jitter. For example, n = 4 puts crows 90°
                // apart, plus up to 1 rad.
                c.a0 = i * 6.2832f / Mathf.Max(1, n) + (float)rng.NextDouble();
                c.w = 2.6f + (float)rng.NextDouble() * 0.5f;
                c.r0 = radius * (0.85f + (float)rng.NextDouble() * 0.3f);
                c.h0 = height + (float)rng.NextDouble() * 0.5f;
                c.t0 = Time.time;
                // An orbiter still retires after 60 seconds even if its anchor persists and
                // Release is never called.
                c.life = 60f;
                c.mode = 4;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 11f + (float)rng.NextDouble() * 3f;
                c.scale = 0.5f + (float)rng.NextDouble() * 0.12f;
                // Starts directly above the anchor. The first LateUpdate moves it out onto its
                // radius.
                c.p = anchor.position + Vector3.up * c.h0;
                Start(c);
            }
        }
        // scatter the orbiters for `anchor`
        public static void Release(Transform anchor)
        {
            // Uses inst rather than Instance so that releasing never creates a pool.
            if (!inst) return;
            foreach (var c in inst.all)
                if (c.on && c.mode == 4 && c.anchor == anchor)
                {
                    // The rotation times back equals the last travel direction because of the 180°
                    // flip in LateUpdate. The push therefore continues along the orbit's tangent,
                    // plus lift. t0 is reset so the 0.7 s burst fade starts fresh.
                    c.mode = 1; c.t0 = Time.time; c.life = 0.7f; c.anchor = null;
                    // snap-on an outward push; the generic integrator finishes it
                    c.v = c.t.rotation * Vector3.back * 5f + Vector3.up * 3f;
                }
        }

        static Crows Instance
        {
            get
            {
                if (!inst)
                {
                    var o = new GameObject("ItachiCrows");
                    // Keeps the pool and all its child crows alive across scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(o);
                    inst = o.AddComponent<Crows>();
                }
                return inst;
            }
        }

        Crow Get()
        {
            // A reused crow keeps stale field values from its last flight, so each spawner must
            // set every field its mode reads.
            foreach (var x in all) if (!x.on) return x;
            if (all.Count >= MaxActive) return null;
            var o = new GameObject("ItachiCrow");
            o.transform.SetParent(transform, false);
            var mf = o.AddComponent<MeshFilter>();
            var r = o.AddComponent<MeshRenderer>();
            // Every crow shares ItachiFx.CrowMat, and shadows are switched off.
            r.sharedMaterial = ItachiFx.CrowMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var c = new Crow { t = o.transform, mf = mf, r = r };
            all.Add(c);
            // Stays hidden until Start activates it.
            o.SetActive(false);
            return c;
        }

        // victims: crows drawn in from around the body toward its chest
        public static void Converge(Vector3 at, float radius, int n, float time, int seed)
        {
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                float a = (float)(i * 2.39996 + rng.NextDouble() * 0.6);
                // Height offset ranges from -0.2 to 1.4, before the extra 0.3 lift below.
                float h = (float)rng.NextDouble() * 1.6f - 0.2f;           // up to chest
                Vector3 off = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * (0.75f + (float)rng.NextDouble() * 0.5f) + Vector3.up * h;
                c.from = at + off + Vector3.up * 0.3f;                     // keep radial offset at start
                c.goal = at + Vector3.up * (0.5f + (float)rng.NextDouble() * 0.9f) + UnityEngine.Random.insideUnitSphere * 0.18f;
                c.p = c.from;
                // Start time is backdated by up to a quarter of time. Some crows begin partway
                // along their path, and because life equals time they also finish earlier, so the
                // group doesn't move in lockstep.
                c.t0 = Time.time - (float)rng.NextDouble() * time * 0.25f;
                c.life = time;
                c.mode = 0;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 15f + (float)rng.NextDouble() * 5f;
                c.scale = 0.50f + (float)rng.NextDouble() * 0.18f;
                Start(c);
            }
        }

        // travel stream between two points
        public static void Stream(Vector3 from, Vector3 to, int n, float time, int seed)
        {
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                // The endpoint jitter comes from UnityEngine.Random, not the seeded rng, so the
                // seed alone doesn't reproduce positions.
                c.from = from + UnityEngine.Random.insideUnitSphere * 0.3f + Vector3.up * ((float)rng.NextDouble() * 0.5f - 0.1f);
                c.goal = to + Vector3.up * (0.45f + (float)rng.NextDouble() * 1.0f) + UnityEngine.Random.insideUnitSphere * 0.15f;
                c.p = c.from;
                // Backdated by up to 15% of time for the same staggering as Converge.
                c.t0 = Time.time - (float)rng.NextDouble() * time * 0.15f;
                c.life = time * (0.8f + 0.2f * (float)rng.NextDouble());
                c.mode = 0;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 18f + (float)rng.NextDouble() * 6f;
                c.scale = 0.46f + (float)rng.NextDouble() * 0.16f;
                Start(c);
            }
        }
        public static void Burst(Vector3 at, int n, Vector3 bias, int seed)
        {
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                var c = Instance.Get(); if (c == null) return;
                // A random unit direction pulled upward by 0.9 and toward bias by 0.6, then
                // normalised.
                Vector3 dir = (UnityEngine.Random.onUnitSphere + Vector3.up * 0.9f + bias * 0.6f).normalized;
                c.p = at + Vector3.up * (0.4f + (float)rng.NextDouble() * 1.1f) + UnityEngine.Random.insideUnitSphere * 0.25f;
                c.v = dir * (6f + (float)rng.NextDouble() * 4f);
                c.t0 = Time.time;
                c.life = 0.55f + (float)rng.NextDouble() * 0.3f;
                c.mode = 1;
                c.phase = (float)rng.NextDouble() * 8f;
                c.rate = 17f + (float)rng.NextDouble() * 6f;
                c.scale = 0.48f + (float)rng.NextDouble() * 0.18f;
                Start(c);
            }
        }

        /// <summary>
        /// Placing the transform right away keeps a reused crow from rendering one frame at its
        /// previous position. Active is incremented once per spawn and decremented once on
        /// retirement.
        /// </summary>
        static void Start(Crow c)
        {
            c.on = true;
            c.t.gameObject.SetActive(true);
            Active++;
            c.t.position = c.p;
            c.t.localScale = Vector3.one * c.scale;
        }

        // ---------------- integrator ----------------
        void LateUpdate()
        {
            // Each frame indexes this array by phase modulo its length, so it needs at least one
            // mesh.
            var meshes = ItachiFx.CrowMeshes;
            float dt = Time.deltaTime;
            foreach (var c in all)
            {
                if (!c.on) continue;
                // Elapsed fraction of life. It can already be above 0 on the first frame for
                // backdated crows.
                float f = (Time.time - c.t0) / c.life;
                if (f >= 1f)
                {
                    c.on = false;
                    c.t.gameObject.SetActive(false);
                    Active--;
                    continue;
                }
                Vector3 prev = c.p;
                bool tumble = false;
                // 0 travel: ease from `from` to `goal` along a shallow arch
                if (c.mode == 0)
                {
                    float u = Mathf.Clamp01(f);
                    // Smoothstep easing. u = 0.25 gives e = 0.15625, and u = 0.5 gives 0.5.
                    float e = u * u * (3f - 2f * u);
                    // The control point sits 0.5·(1−u) above the midpoint, so the arch flattens as
                    // the crow advances. At u = 0.5 it is 0.25 high.
                    Vector3 mid = Vector3.Lerp(c.from, c.goal, 0.5f) + Vector3.up * 0.5f * (1f - u);
                    // Nested lerps form a quadratic Bézier from `from` through mid to goal, driven
                    // by the eased e.
                    c.p = Vector3.Lerp(Vector3.Lerp(c.from, mid, e), Vector3.Lerp(mid, c.goal, e), e);
                }
                else if (c.mode == 2)
                {
                    // vortex: shrink in about `from` while the height eases toward `goal`
                    float u = Mathf.Clamp01(f);
                    float e = u * u * (3f - 2f * u);
                    // Radius shrinks faster than linear. With r0 = 3 and u = 0.5, it is 3·0.5^1.35
                    // ≈ 1.18, plus 0.05, about 1.23.
                    float rad = c.r0 * Mathf.Pow(1f - u, 1.35f) + 0.10f * (1f - u);
                    float ang = c.a0 + c.w * (Time.time - c.t0);
                    // Height is measured from `from`. It eases from h0 to goal's offset, which
                    // Vortex sets 0.3–1.7 above the foot.
                    float hgt = Mathf.Lerp(c.h0, c.goal.y - c.from.y, e);
                    c.p = c.from + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad + Vector3.up * hgt;
                }
                else if (c.mode == 3)
                {
                    float el = Time.time - c.t0;
                    // Per-frame damping. At dt = 1/60 the velocity keeps 97.5%, and a very long
                    // frame never removes more than 90%.
                    float drag = 1f - Mathf.Min(0.90f, 1.5f * dt);
                    c.v *= drag;
                    c.v += Vector3.up * (el < 0.45f ? -7f : 6f) * dt;   // brief drop, then lift
                    c.p += c.v * dt;
                    // Tumbling stops at 0.42 s, just before the vertical force switches from a
                    // drop to a lift at 0.45 s.
                    tumble = el < 0.42f;
                }
                else if (c.mode == 4)
                {
                    // If the anchor is destroyed, the crow becomes a 0.7 s upward burst. continue
                    // skips posing for this frame.
                    if (!c.anchor) { c.mode = 1; c.t0 = Time.time; c.life = 0.7f; c.v = Vector3.up * 3f; continue; }
                    float ang = c.a0 + c.w * (Time.time - c.t0);
                    // Adds a vertical bob of ±0.18 at 1.7 rad/s, phase-shifted by a0.
                    c.p = c.anchor.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * c.r0 + Vector3.up * (c.h0 + Mathf.Sin((Time.time - c.t0) * 1.7f + c.a0) * 0.18f);
                }
                else
                {
                    // Mode 1 (burst), and any other mode value, falls through to this branch.
                    c.v += Vector3.up * 2.5f * dt;            // gentle lift with drag
                    c.v *= 1f - 0.6f * dt;
                    c.p += c.v * dt;
                }

                // Orientation uses this frame's displacement. Moves under 1 mm are ignored, which
                // keeps LookRotation away from a near-zero vector. The facing is flipped 180°
                // about Y. Mode 3 turns smoothly (about 15% per frame at 60 fps), and the other
                // modes snap.
                Vector3 d = c.p - prev;
                if (tumble)
                    c.t.rotation = Quaternion.Euler(c.a0 + c.w * (Time.time - c.t0), c.a0 * 2f + c.w * 0.6f * (Time.time - c.t0), c.w * 0.3f * (Time.time - c.t0));
                else if (d.sqrMagnitude > 1e-6f)
                    c.t.rotation = Quaternion.Slerp(c.t.rotation, Quaternion.LookRotation(d.normalized) * Quaternion.Euler(0f, 180f, 0f),
                        c.mode == 3 ? 1f - Mathf.Exp(-dt * 10f) : 1f);
                c.t.position = c.p;

                c.phase += c.rate * dt;
                // phase advances at rate frames per second. For example, rate 16 with four meshes
                // runs through the set four times a second.
                c.mf.sharedMesh = meshes[(int)c.phase % meshes.Length];
                // Per-mode size factor. Travel shrinks toward 0.1 over its last 20%, so at f = 0.9
                // it is 0.55. Vortex grows from 0.25 at 7 per second and shrinks after 84%. Orbit
                // grows from 0.2 to full in about 0.27 s. Blown fades over its last 20%. Burst
                // grows from 0.4 and fades after 78%.
                float w = c.mode == 0 ? (f > 0.80f ? Mathf.Lerp(1f, 0.1f, (f - 0.8f) / 0.2f) : 1f)
                        : c.mode == 2 ? (f > 0.84f ? Mathf.Lerp(1f, 0.08f, (f - 0.84f) / 0.16f) : Mathf.Min(1f, 0.25f + (Time.time - c.t0) * 7f))
                        : c.mode == 4 ? Mathf.Min(1f, 0.2f + (Time.time - c.t0) * 3f)
                        : c.mode == 3 ? (f > 0.8f ? Mathf.Lerp(1f, 0.05f, (f - 0.8f) / 0.2f) : 1f)
                        : (f > 0.78f ? Mathf.Lerp(1f, 0.05f, (f - 0.78f) / 0.22f) : Mathf.Min(1f, 0.4f + f * 6f));
                c.t.localScale = Vector3.one * c.scale * w;
            }
        }
    }
}
