/*
 * Drives pooled, purely visual homing missiles from one persistent host object. Launch takes a
 * record from Get, which reuses an idle one or builds a new crow and shuriken pair, then seeds the
 * record's arc from its seed and index. LateUpdate moves every record marked on along a quadratic
 * Bezier curve toward the target's current centre. Partway along, it swaps the crow for the
 * shuriken. On arrival it plays the impact effects and frees the record for reuse. The static
 * Active and Strikes counters are shared across calls and changed only by Launch and at arrival.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    /// <summary>
    /// Eph's flock of hunting crows. Each crow flies its own arc to the struck enemy's centre,
    /// then morphs mid-flight into a shuriken and hits. A pooled manager component
    /// (not one object per missile).
    /// </summary>
    public sealed class EphMissiles : MonoBehaviour
    {
        /// <summary>
        /// Pool cap: when every record is busy and the pool has reached this size, Get returns null
        /// and Launch drops the request.
        /// </summary>
        public static int MaxActive = 96;
        public static float MorphAt = 0.12f;          // fraction of flight: crow → shuriken
        public static float MorphTime = 0.08f;        // fraction flight for the crossfade
        public static float StarDiameter = 0.62f;
        private static EphMissiles inst;
        private static EphMissiles Instance
        {
            get
            {
                // Unity's null check also catches a destroyed host, so a new one is built on the
                // next access and kept across scene loads.
                if (!inst)
                {
                    var go = new GameObject("ItachiEphMissiles");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<EphMissiles>();
                }
                return inst;
            }
        }

        /// <summary>
        /// Per-missile state. The on flag marks a record as in flight, and last holds the previous
        /// frame's position, used both for velocity and for aiming once the target is gone.
        /// </summary>
        private sealed class Missile
        {
            public Transform crow, star;
            public MeshFilter mf;
            public TrailRenderer trail;
            public CharacterBody target;
            public Vector3 from, ctrl, last;
            public float t0, dur, phase;
            public bool on;
            public bool sound;
            public int seed;
        }
        private readonly List<Missile> all = new List<Missile>();
        public static int Active, Strikes;

        /// <summary>
        /// A given seed always gives the same flap phase and arc offsets. The sideways offset is
        /// random in [-0.45, 0.45) plus (k - 1) * 0.35, so k = 1 stays centred and k = 3 shifts 0.7
        /// to one side.
        /// </summary>
        public static void Launch(Vector3 from, CharacterBody target, float dur, bool sound, int seed, int k)
        {
            var m = Instance.Get();
            if (m == null || !target) return;
            var rng = new System.Random(seed);
            m.from = from;
            m.target = target;
            m.t0 = Time.time;
            m.dur = dur;
            m.sound = sound;
            m.seed = seed;
            m.phase = (float)rng.NextDouble() * 8f;
            m.on = true;
            var to = Eph.Centre(target);
            var dir = to - from;
            // When the two ends nearly coincide (squared distance ≤ 0.01), forward stands in for
            // the direction so a near-zero vector is never normalized.
            var side = Vector3.Cross(Vector3.up, dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward);
            // Arc control point: above and beside a point 45% along the line, spread by launch index.
            m.ctrl = Vector3.Lerp(from, to, 0.45f) + Vector3.up * (0.25f + (float)rng.NextDouble() * 0.45f) +
                     side * (((float)rng.NextDouble() - 0.5f) * 0.9f + (k - 1) * 0.35f);
            m.last = from;
            m.crow.gameObject.SetActive(true);
            m.star.gameObject.SetActive(false);
            m.crow.position = from;
            m.crow.localScale = Vector3.one * 0.55f;
            // Clearing the trail stops a reused record from drawing a streak back from its
            // previous flight.
            m.trail.Clear();
            Active++;
        }

        private Missile Get()
        {
            // The first idle record is reused; a new one is built only while the pool is below
            // MaxActive.
            foreach (var x in all)
                if (!x.on) return x;
            if (all.Count >= MaxActive) return null;
            // Crow: shared crow material, mesh swapped per frame for flapping, shadows off.
            var crowGo = new GameObject("ItachiEphCrow");
            crowGo.transform.SetParent(transform, false);
            var mf = crowGo.AddComponent<MeshFilter>();
            var crowR = crowGo.AddComponent<MeshRenderer>();
            crowR.sharedMaterial = ItachiFx.CrowMat;
            crowR.shadowCastingMode = ShadowCastingMode.Off;
            // Shuriken: star mesh with its material.
            var starMesh = ItachiFx.ShurikenMesh(out var starMat);
            var starGo = new GameObject("ItachiEphShuriken");
            starGo.transform.SetParent(transform, false);
            starGo.AddComponent<MeshFilter>().sharedMesh = starMesh;
            var starR = starGo.AddComponent<MeshRenderer>();
            starR.sharedMaterial = starMat;
            starR.shadowCastingMode = ShadowCastingMode.Off;
            // Trail: short tapering streak behind the shuriken.
            var tr = starGo.AddComponent<TrailRenderer>();
            tr.sharedMaterial = TrailMat;
            tr.time = 0.12f;
            tr.startWidth = 0.06f;
            tr.endWidth = 0f;
            tr.minVertexDistance = 0.08f;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            var m = new Missile { crow = crowGo.transform, star = starGo.transform, mf = mf, trail = tr };
            all.Add(m);
            // New objects start inactive; Launch activates the crow.
            crowGo.SetActive(false);
            starGo.SetActive(false);
            return m;
        }

        private static Material trailMat;
        // Soft additive material with a faint grey-blue tint.
        private static Material TrailMat { get { if (!trailMat) { trailMat = Fx.Additive(Fx.Soft); trailMat.SetColor("_TintColor", new Color(0.30f, 0.31f, 0.36f, 0.30f)); } return trailMat; } }

        private void LateUpdate()
        {
            var flap = ItachiFx.CrowMeshes;
            float dt = Time.deltaTime;
            foreach (var m in all)
            {
                if (!m.on) continue;
                // g is the fraction of the flight elapsed, reaching 1 at arrival.
                float g = (Time.time - m.t0) / m.dur;
                CharacterBody target = m.target;
                // A target that is gone or has no health component is replaced by a point 0.1
                // beyond last, along the from-to-last direction, so the missile keeps its heading.
                Vector3 tc = target && target.healthComponent ? Eph.Centre(target) : m.last + (m.last - m.from).normalized * 0.1f;
                if (g >= 1f)
                {
                    // The record is freed before the effects run. The impact sits 0.2 back from
                    // the aim point, toward the side the missile came from.
                    m.on = false;
                    Active--;
                    m.crow.gameObject.SetActive(false);
                    m.star.gameObject.SetActive(false);
                    Strikes++;
                    ItachiFx.Impact(tc + (m.last - tc).normalized * 0.2f, false, m.seed);
                    if (m.sound)
                    {
                        // Sound is played only for launches flagged with it; the host object
                        // stands in when the target is gone.
                        Snd.Sfx("EphHit", target ? target.gameObject : gameObject);
                        ItachiFx.Feathers(tc, 3, 0.2f, Vector3.zero);
                    }
                    continue;
                }
                // Bezier arc from crow to target.
                float e = g * g * (3f - 2f * g) * 0.35f + g * 0.65f;  // smoothstep blended with linear
                // The aim point is re-read every frame, so the curve bends toward a moving target.
                Vector3 p = Vector3.Lerp(Vector3.Lerp(m.from, m.ctrl, e), Vector3.Lerp(m.ctrl, tc, e), e);
                // vel is displacement per frame, not per second, which is why the feather burst
                // below divides it by dt.
                Vector3 vel = p - m.last;
                m.last = p;
                // With the defaults this branch runs while g < 0.20. w stays 0 until 0.12 and
                // reaches 1 at 0.20, when the crow hides.
                if (g < MorphAt + MorphTime)
                {
                    float w = Mathf.Clamp01((g - MorphAt) / MorphTime);
                    m.crow.gameObject.SetActive(w < 1f);
                    m.crow.position = p;
                    if (vel.sqrMagnitude > 1e-6f)
                        m.crow.rotation = Quaternion.LookRotation(vel.normalized) * Quaternion.Euler(0f, 180f, 0f);
                    // The flap rate rises from 18 to 30 frames per second once the morph starts.
                    m.phase += (w > 0 ? 30f : 18f) * dt;
                    m.mf.sharedMesh = flap[(int)m.phase % flap.Length];
                    // Squash/stretch during morph (crossfade proxy).
                    m.crow.localScale = new Vector3(0.55f * (1f - 0.8f * w), 0.55f * (1f - 0.3f * w), 0.55f) *
                                        (g < 0.08f ? Mathf.Lerp(0.4f, 1f, g / 0.08f) : 1f);
                    // The star appears on the first frame with w > 0. Its trail is cleared so no
                    // streak reaches back to where it was last hidden.
                    if (w > 0 && !m.star.gameObject.activeSelf)
                    {
                        m.star.gameObject.SetActive(true);
                        m.trail.Clear();
                        ItachiFx.Feathers(p, 1, 0.05f, vel / Mathf.Max(dt, 0.001f) * 0.2f);
                    }
                }
                // Past the crossfade only the star flies on.
                else m.crow.gameObject.SetActive(false);
                if (g >= MorphAt)
                {
                    float w = Mathf.Clamp01((g - MorphAt) / MorphTime);
                    // With a zero step, forward stands in so the facing stays defined.
                    var d = vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector3.forward;
                    m.star.position = p;
                    // The spin angle advances 900 per second, and the seed offsets it per missile.
                    m.star.rotation = ItachiFx.ShurikenFacing(p, d, Time.time * 900f + m.seed);
                    // Grow through the crossfade, then fly at the fitted size.
                    m.star.localScale = Vector3.one * ItachiFx.ShurikenFit(StarDiameter) * (w < 1f ? Mathf.Lerp(0.15f, 1.15f, w) : 1f);
                }
            }
        }
    }
}
