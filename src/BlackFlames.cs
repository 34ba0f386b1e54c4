/*
 * Draws black flames on every character that carries the burning buff. One persistent instance,
 * created by Install, scans the body list every 0.15 s and gives each newly burning body a Burner:
 * a root object parented to the body, holding a dense black particle system and a sparse rim
 * system. Each LateUpdate, Fit resizes both systems to the body's current bounds and sprays extra
 * particles over its hurtbox colliders, and the burn sound is throttled. When the buff ends,
 * emission stops, the flames fade for 0.8 s and the rig is destroyed. Emission scales down with
 * the burn's age and with how many bodies burn at once.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    // Amaterasu's flames on every enemy actually burning - the visual half of the burn.
    public sealed class BlackFlames : MonoBehaviour
    {
        /// <summary>
        /// The one live instance. Install returns early once it exists, and Lod uses a factor of 1
        /// without it.
        /// </summary>
        static BlackFlames inst;
        /// <summary>
        /// One Burner per burning body. The LateUpdate scan adds entries; they are removed once
        /// their root is gone or their fade ends.
        /// </summary>
        readonly Dictionary<CharacterBody, Burner> live = new Dictionary<CharacterBody, Burner>();

        /// <summary>
        /// Lifetime ranges in seconds for body-sheet and tendril-sheet particles. They replace the
        /// legacy 0.24-0.42 s range only when the storm flames are on.
        /// </summary>
        public static float BodyLife0 = 0.45f, BodyLife1 = 0.75f;
        public static float TendrilLife0 = 0.45f, TendrilLife1 = 0.75f;
        public static float TendrilNoise = 1.6f, TendrilNoiseFreq = 1.4f;
        /// <summary>
        /// After SustainAfter seconds of burning, Lod multiplies emission by SustainMul and the
        /// sound repeats every 4 s instead of every 1.6 s.
        /// </summary>
        public static float SustainAfter = 6f, SustainMul = 0.45f;
        /// <summary>
        /// Up to GlobalSoft burners run at full rate. Beyond that, LodGlobal scales by GlobalSoft
        /// divided by the count, never below GlobalFloor.
        /// </summary>
        public static float GlobalFloor = 0.3f;
        public static int GlobalSoft = 8;
        public static int MaxBurners = 48;
        /// <summary>
        /// Share of the body flames' volume rate that is kept when shell particles are also emitted
        /// over the colliders.
        /// </summary>
        public static float InnerShare = 0.30f;
        public static float BodyRate = 26f;
        public static float BodyH = 0.50f, BodyW = 0.36f;
        public static float TendrilRate = 55f;
        public static float TendrilH = 1.25f, TendrilW = 0.25f;
        public static float TendrilBoost = 2.6f, BodyBoost = 1f;
        /// <summary>
        /// Shell emission is collider area times ShellRate, clamped to ShellMin..ShellMax particles
        /// per second before Lod.
        /// </summary>
        public static float ShellRate = 40f, ShellMin = 70f, ShellMax = 750f;
        public static float ShellSize = 1.35f, ShellWidth = 0.50f, ShellOut = 0.06f;

        /// <summary>
        /// Per-body flame rig and its emission state.
        /// </summary>
        sealed class Burner
        {
            public GameObject root;
            public ParticleSystem black, rim;
            public float nextSound;
            /// <summary>
            /// Hurtbox colliders (at most 24) and the running totals of their box areas, used to
            /// pick a collider in proportion to its size.
            /// </summary>
            public Collider[] cols;
            public float[] cum;
            /// <summary>
            /// acc carries fractional shell particles between frames; t0 is when the burn started.
            /// </summary>
            public float acc, area, t0;
            /// <summary>
            /// -1 while burning; otherwise the Time.time at which emission stopped and the fade
            /// began.
            /// </summary>
            public float stopAt = -1f;
        }

        /// <summary>
        /// Time.time of the next scan for newly burning bodies.
        /// </summary>
        float scan;
        /// <summary>
        /// Number of bodies still burning as of the last LateUpdate, reset and recounted each
        /// frame.
        /// </summary>
        public static int Burning;

        public static void Install()
        {
            if (inst) return;
            // The host object survives scene loads, so one instance serves every scene.
            var go = new GameObject("ItachiBlackFlames"); DontDestroyOnLoad(go);
            inst = go.AddComponent<BlackFlames>();
        }

        public static ParticleSystem MakeSystem(Transform parent, Material mat, int max, bool burst)
        {
            // Infers the style from the material: the rim material gets tendril settings, any
            // other material gets body settings.
            return MakeSystem(parent, mat, max, burst, mat == AmaFx.Rim);
        }

        public static ParticleSystem MakeSystem(Transform parent, Material mat, int max, bool burst, bool tendril)
        {
            // Every system starts from the legacy setup; the storm settings below only override
            // modules on top of it.
            var ps = MakeLegacy(parent, mat, max, burst);
            if (!AmaFx.StormFlames) return ps;

            var main = ps.main; var tsa = ps.textureSheetAnimation; var sol = ps.sizeOverLifetime;
            var vol = ps.velocityOverLifetime; var noise = ps.noise; var col = ps.colorOverLifetime;

            // Body flames use an 8x8 sheet with one random row per particle. The frame curve stops
            // at 0.999 so the last frame never wraps back to the first.
            if (!tendril && AmaFx.BodySheet)
            {
                tsa.numTilesX = 8; tsa.numTilesY = 8; tsa.animation = ParticleSystemAnimationType.SingleRow;
                tsa.rowMode = ParticleSystemAnimationRowMode.Random;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.999f));
                tsa.startFrame = 0f; tsa.cycleCount = 1;
                main.startLifetime = new ParticleSystem.MinMaxCurve(BodyLife0, BodyLife1);
                sol.enabled = true; sol.separateAxes = true;
                sol.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, 1f));
                sol.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.85f), new Keyframe(1f, 1.25f)));
                var ga = new Gradient();
                // Alpha fades in over the first 8% of life, holds until 80%, then fades out.
                ga.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                           new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                col.color = ga;
                vol.y = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
                noise.strength = 0.45f;
            }
            else if (tendril && AmaFx.TendrilSheet)
            {
                // Tendrils play a 16-frame strip three times per life from a random start frame,
                // and drift sideways under stronger noise than the body flames.
                tsa.numTilesX = 16; tsa.numTilesY = 1; tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 15f);
                tsa.cycleCount = 3;
                main.startLifetime = new ParticleSystem.MinMaxCurve(TendrilLife0, TendrilLife1);
                sol.enabled = true; sol.separateAxes = true;
                sol.x = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.55f)));
                sol.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.35f, 1.1f), new Keyframe(1f, 1.35f)));
                var ga = new Gradient();
                ga.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                           new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.10f), new GradientAlphaKey(0.9f, 0.65f), new GradientAlphaKey(0f, 1f) });
                col.color = ga;
                vol.y = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
                vol.x = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
                vol.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
                noise.strength = TendrilNoise; noise.frequency = TendrilNoiseFreq; noise.scrollSpeed = 2.6f; noise.damping = false;
            }
            return ps;
        }

        static ParticleSystem MakeLegacy(Transform parent, Material mat, int max, bool burst)
        {
            // With a parent, the system lives on the burner root; without one, the object persists
            // across scene loads.
            var go = new GameObject(burst ? "AmaBurst" : "AmaFlames");
            if (parent) go.transform.SetParent(parent, false); else DontDestroyOnLoad(go);
            // The new system is stopped and cleared at once, so nothing plays until a caller
            // starts it.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // Burst systems neither loop nor emit by rate; they produce particles only through
            // explicit Emit calls.
            main.loop = !burst; main.playOnAwake = false; main.maxParticles = max;
            // World space leaves particles where they were born, so flames trail behind a moving
            // body instead of sliding with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.42f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
            main.gravityModifier = -0.08f;

            var emission = ps.emission; emission.rateOverTime = burst ? 0f : 40f;
            // A unit box that Fit later scales to the body's bounds.
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = Vector3.one;

            // 4x2 sheet with a random starting frame, advancing through a bit over half the sheet
            // during a particle's life.
            var tsa = ps.textureSheetAnimation; tsa.enabled = true; tsa.numTilesX = 4; tsa.numTilesY = 2;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0.55f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.5f);
            tsa.cycleCount = 1;

            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var sol = ps.sizeOverLifetime; sol.enabled = true; sol.separateAxes = true;
            sol.x = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.8f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.45f)));
            sol.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.45f, 1.15f), new Keyframe(1f, 0.7f)));
            sol.z = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, 1f));

            var vol = ps.velocityOverLifetime; vol.enabled = true; vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f); vol.y = new ParticleSystem.MinMaxCurve(0.7f, 1.5f); vol.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);

            var noise = ps.noise; noise.enabled = true; noise.strength = 0.6f; noise.frequency = 2.2f; noise.scrollSpeed = 1.5f;

            var r = ps.GetComponent<ParticleSystemRenderer>();
            // Vertical billboards stay upright as the camera pitches; the youngest particles are
            // drawn in front.
            r.sharedMaterial = mat; r.renderMode = ParticleSystemRenderMode.VerticalBillboard;
            r.shadowCastingMode = ShadowCastingMode.Off; r.sortMode = ParticleSystemSortMode.YoungestInFront;
            // Per-axis start size lets Fit set the width and height multipliers separately.
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSizeZ = 1f;
            return ps;
        }

        void LateUpdate()
        {
            // Nothing runs until the burning buff reference is available.
            if (!Deception.Burning) return;
            if (Time.time >= scan)
            {
                // Scanning only every 0.15 s limits the cost of checking every body. New burners
                // are refused once MaxBurners are live.
                scan = Time.time + 0.15f;
                foreach (var b in CharacterBody.readOnlyInstancesList)
                    if (b && b.HasBuff(Deception.Burning) && !live.ContainsKey(b) && live.Count < MaxBurners) live[b] = Make(b);
            }
            Burning = 0;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (var kv in live.ToArray())
            {
                var b = kv.Key; var u = kv.Value;
                if (!u.root) { live.Remove(b); continue; } // body despawned, game cleaned it up
                // A body counts as burning only if it exists, still has the buff and is alive.
                bool still = b && b.HasBuff(Deception.Burning) && b.healthComponent && b.healthComponent.alive;
                if (!still && u.stopAt < 0f)
                {
                    u.stopAt = Time.time; // letting particles fade looks better than popping
                    // Stopping emission rather than clearing lets the existing particles finish
                    // their lifetime.
                    u.black.Stop(true, ParticleSystemStopBehavior.StopEmitting); u.rim.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    if (!b) u.root.transform.SetParent(null, true); // body already gone - we can't follow it in
                }
                // A burn reapplied while the flames fade lights them again and keeps the rig.
                if (still && u.stopAt >= 0f) { u.stopAt = -1f; u.black.Play(); u.rim.Play(); }
                // 0.8 s after stopping, the rig is destroyed and the entry dropped. A body whose
                // buff ends at time 10 loses its flames after 10.8.
                if (u.stopAt >= 0f && Time.time - u.stopAt > 0.8f) { Destroy(u.root); live.Remove(b); continue; }
                // Fading rigs are not refitted, counted or voiced.
                if (!still) continue;
                Burning++;
                Fit(b, u);
                // The sound needs both this body's timer and the shared timer. The shared timer
                // keeps any two burn sounds at least 0.3 s apart across all bodies.
                if (Time.time >= u.nextSound && Time.time >= globalSound)
                {
                    var sus = Time.time - u.t0 > SustainAfter;
                    u.nextSound = Time.time + (sus ? 4f : 1.6f); globalSound = Time.time + 0.3f;
                    Snd.Sfx("AmaBurn", b.gameObject);
                }
            }
        }
        /// <summary>
        /// Shared by all burners for the sound spacing above.
        /// </summary>
        static float globalSound;

        static Burner Make(CharacterBody b)
        {
            var root = new GameObject("ItachiAmaterasuOn_" + b.name);
            root.transform.SetParent(b.transform, false);
            // The black system holds up to 1400 particles, the rim system 140.
            var u = new Burner { root = root, black = MakeSystem(root.transform, AmaFx.Black, 1400, false), rim = MakeSystem(root.transform, AmaFx.Rim, 140, false) };
            u.t0 = Time.time;
            // Shell must run before Fit, because Fit's shell emission reads the colliders and
            // areas that Shell stores.
            Shell(b, u);
            Fit(b, u);
            u.black.Play(); u.rim.Play();
            // The first sound waits 0.8 s after the rig is made.
            u.nextSound = Time.time + 0.8f;
            return u;
        }

        /// <summary>
        /// With GlobalSoft at 8: 8 burners give 1, 16 give 0.5, and 40 would give 0.2 but are held
        /// at the 0.3 floor.
        /// </summary>
        float LodGlobal => live.Count <= GlobalSoft ? 1f : Mathf.Max(GlobalFloor, (float)GlobalSoft / live.Count);
        /// <summary>
        /// Emission factor for one burner is the age factor times the global factor. A body burning
        /// for 7 s among 16 burners gets 0.45 x 0.5 = 0.225.
        /// </summary>
        static float Lod(Burner u) { return (Time.time - u.t0 > SustainAfter ? SustainMul : 1f) * (inst ? inst.LodGlobal : 1f); }

        static void Shell(CharacterBody b, Burner u)
        {
            var cols = new List<Collider>();
            var hg = b ? b.hurtBoxGroup : null;
            if (hg && hg.hurtBoxes != null)
                foreach (var h in hg.hurtBoxes)
                    if (h && h.collider && cols.Count < 24) cols.Add(h.collider);
            // With no usable hurtbox colliders, the main hurtbox is the fallback. If that is
            // missing too, cols stays empty and EmitShell does nothing.
            if (cols.Count == 0 && b && b.mainHurtBox && b.mainHurtBox.collider) cols.Add(b.mainHurtBox.collider);
            u.cols = cols.ToArray();
            u.cum = new float[u.cols.Length];
            u.area = 0f;
            for (int i = 0; i < u.cols.Length; i++)
            {
                var e = u.cols[i].bounds.extents;
                // Surface area of the collider's world bounds box, since 4(xy+yz+xz) with
                // half-extents equals 2(ab+bc+ca) with full sides. Extents (0.5, 1, 0.5) give 5;
                // cum holds the running sums.
                u.area += 4f * (e.x * e.y + e.y * e.z + e.x * e.z);
                u.cum[i] = u.area;
            }
        }

        // Random surface point of the collider's OWN shape - sphere and capsule come out
        // exact (closest point to a random far sphere); mesh shapes use it only when the
        // mesh is convex, otherwise a thin ellipsoid just under the skin. No per-frame
        // scene queries, every read is collider state we already hold.
        static Vector3 SurfacePoint(Collider c, out Vector3 n, out float part)
        {
            // part is twice the larger of the half-height and the smaller half-width, clamped to
            // at least 0.35. Extents (0.2, 0.6, 0.3) give 1.2.
            var bd = c.bounds; var e = bd.extents;
            part = Mathf.Clamp(2f * Mathf.Max(e.y, Mathf.Min(e.x, e.z)), 0.35f, 99f);
            var d = Random.onUnitSphere;
            Vector3 p;
            var mc = c as MeshCollider;
            // ClosestPoint is used only for enabled, active colliders that are not meshes or are
            // convex meshes.
            if ((mc == null || mc.convex) && c.enabled && c.gameObject.activeInHierarchy)
            {
                // A point pushed past the bounds along direction d, so the closest point lies on
                // the collider's surface facing that way.
                var far = bd.center + Vector3.Scale(d, e * 1.6f + Vector3.one * 0.3f);
                p = c.ClosestPoint(far);
                // When the returned point equals the far point, the point on the bounds ellipsoid
                // along d is used instead.
                if ((p - far).sqrMagnitude < 1e-6f) p = bd.center + Vector3.Scale(d, e);
            }
            else p = bd.center + Vector3.Scale(d, e * 0.9f);
            // The outward normal is taken from the bounds center, falling back to d when the point
            // sits at the center.
            n = p - bd.center; n = n.sqrMagnitude > 1e-6f ? n.normalized : d;
            return p;
        }

        static void EmitShell(CharacterBody b, Burner u, float bodySize)
        {
            // No colliders or zero total area means no shell flames.
            if (u.cols == null || u.cols.Length == 0 || u.area <= 0f) return;
            // Area 5 gives 5 x 40 = 200 per second, inside 70..750, then scaled by Lod.
            float rate = Mathf.Clamp(u.area * ShellRate, ShellMin, ShellMax) * Lod(u);
            u.acc += rate * Time.deltaTime;
            // At most 24 particles per frame; the unspent count stays in acc, so a frame with acc
            // 30.4 emits 24 and keeps 6.4.
            int n = Mathf.Min(24, (int)u.acc); u.acc -= n;
            for (int i = 0; i < n; i++)
            {
                // Picks a collider with probability proportional to its area: the first k whose
                // running sum reaches r. With sums 5 and 8, r = 6 selects index 1.
                float r = Random.value * u.area;
                int k = 0; while (k < u.cum.Length - 1 && u.cum[k] < r) k++;
                // A collider destroyed since Shell ran is skipped, so that frame emits fewer
                // particles.
                var col = u.cols[k]; if (!col) continue;
                var p = SurfacePoint(col, out var normal, out var part);
                // Shell flames are never taller than body flames (bodySize) or than ShellSize times
                // the collider's part size.
                float sz = Mathf.Min(bodySize, part * ShellSize) * Random.Range(0.75f, 1.15f);
                var emit = new ParticleSystem.EmitParams();
                // Offset by ShellOut along the normal so particles sit just outside the surface.
                emit.position = p + normal * ShellOut;
                emit.velocity = normal * Random.Range(0.1f, 0.45f) + Vector3.up * Random.Range(0.2f, 0.6f);
                emit.startSize3D = new Vector3(sz * ShellWidth, sz, 1f);
                u.black.Emit(emit, 1);
            }
        }

        static void Fit(CharacterBody b, Burner u)
        {
            // These set properties on the shared materials at every fit, so they affect all
            // burners that use those materials.
            if (AmaFx.StormFlames)
            {
                AmaFx.Rim.SetFloat("_AlphaBoost", TendrilBoost);
                AmaFx.Black.SetFloat("_AlphaBoost", BodyBoost);
            }
            var bd = Eph.Bounds(b);
            // Height and width come from the body bounds, clamped to 0.6..14 and 0.5..14.
            float h = Mathf.Clamp(bd.size.y, 0.6f, 14f), w = Mathf.Clamp(Mathf.Max(bd.size.x, bd.size.z), 0.5f, 14f);
            // Rotation is reset each frame so the emitter box stays aligned with the world-axis
            // bounds, whichever way the parent body faces.
            u.root.transform.position = bd.center; u.root.transform.rotation = Quaternion.identity;
            foreach (var ps in new[] { u.black, u.rim })
            {
                bool tendril = ps == u.rim;
                var shape = ps.shape;
                // The emitter box covers 85% of the bounds on each axis.
                shape.scale = new Vector3(bd.size.x * 0.85f, bd.size.y * 0.85f, bd.size.z * 0.85f);
                var emission = ps.emission;
                var main = ps.main;
                var vol = ps.velocityOverLifetime;

                if (AmaFx.StormFlames)
                {
                    if (!tendril)
                    {
                        // Body flame size follows body height: a 2 m tall body gives s = 1.0, with
                        // a width of 0.36.
                        var s = Mathf.Clamp(h * BodyH, 0.7f, 4.5f);
                        main.startSizeXMultiplier = s * BodyW;
                        main.startSizeYMultiplier = s;
                        vol.yMultiplier = Mathf.Clamp(h * 0.35f, 0.6f, 2.2f);
                        // When shell flames cover the colliders, volume emission drops to
                        // InnerShare of its rate and the shell adds the rest.
                        if (u.cols != null && u.cols.Length > 0)
                        {
                            // With w 1 and h 2: 1 x 2 x 26 = 52, raised to 60, times 0.30 gives 18
                            // per second before Lod.
                            emission.rateOverTime = Mathf.Clamp(w * h * BodyRate, 60f, 240f) * InnerShare * Lod(u);
                            EmitShell(b, u, s);
                        }
                        else emission.rateOverTime = Mathf.Clamp(w * h * BodyRate, 60f, 240f) * Lod(u);
                    }
                    else
                    {
                        // Tendrils start from a slightly narrower box shifted down by 12% of the
                        // height, so they rise from lower on the body.
                        shape.scale = new Vector3(bd.size.x * 0.8f, bd.size.y * 0.7f, bd.size.z * 0.8f);
                        shape.position = Vector3.down * (bd.size.y * 0.12f);
                        emission.rateOverTime = Mathf.Clamp(w * h * TendrilRate, 40f, 180f) * Lod(u);
                        // A 2 m body gives s = 2.5, with a width of 0.625.
                        var s = Mathf.Clamp(h * TendrilH, 1.1f, 9f);
                        main.startSizeXMultiplier = s * TendrilW;
                        main.startSizeYMultiplier = s;
                        vol.yMultiplier = Mathf.Clamp(h * 0.9f, 1.2f, 4.5f);
                        var noise = ps.noise;
                        // Taller bodies get stronger noise, from 0.8 to 3 times TendrilNoise.
                        noise.strengthMultiplier = TendrilNoise * Mathf.Clamp(h * 0.5f, 0.8f, 3f);
                    }
                }
                else
                {
                    // Legacy setup: the rim system gets a fifth of the black system's rate and
                    // 1.25 times its size.
                    float n = Mathf.Clamp(w * h * 55f, 80f, 260f);
                    emission.rateOverTime = tendril ? n * 0.2f : n;
                    float s = Mathf.Clamp(h * 0.42f, 0.45f, 3.2f) * (tendril ? 1.25f : 1f);
                    main.startSizeXMultiplier = s * 0.55f; main.startSizeYMultiplier = s;
                    vol.yMultiplier = Mathf.Clamp(h * 0.3f, 0.5f, 1.8f);
                }
            }
        }
    }
}
