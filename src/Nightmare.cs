/*
 * Plays a timed, client-side nightmare sequence around one victim. Begin hosts this component on a
 * new GameObject and registers it in a static map keyed by victim, so each victim has at most one.
 * Init measures the victim's hurtbox colliders to size a dome, fits a floor plane and builds the
 * set, ropes and apparitions. Each LateUpdate then drives every part from Age against the Tsk
 * timeline until a collapse and Cleanup. Before every camera culls, the look and model lift are
 * written again. Stab damage messages call Sync, which nudges the start time to match the server.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    /// <summary>
    /// Runs LateUpdate after components with a lower execution order value, so the positions
    /// written here follow their updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class Nightmare : MonoBehaviour
    {
        /// <summary>
        /// Camera height above the fitted floor plane, from the most recent LateUpdate of any
        /// instance; with several instances the last writer wins.
        /// </summary>
        public static float CamRel;
        public static Nightmare Last;
        /// <summary>
        /// Built counts successful Begin calls and Finished counts first-time Cleanup calls, so
        /// their difference is the number of instances not yet cleaned.
        /// </summary>
        public static int Built;
        public static int Finished;
        /// <summary>
        /// Read again every LateUpdate when the rope tint is set, so a change applies to live
        /// ropes.
        /// </summary>
        public static float RopeTint = 0.07f;

        /// <summary>
        /// One instance per victim. Begin replaces an existing entry, and Cleanup removes its own
        /// entry and prunes pairs whose key or value was destroyed.
        /// </summary>
        private static readonly Dictionary<GameObject, Nightmare> active = new Dictionary<GameObject, Nightmare>();
        /// <summary>
        /// Guards the single Camera.onPreCull subscription; it is never removed, and PreCull simply
        /// skips when nothing is active.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// One shared, lazily built particle system kept across scene loads and used by every
        /// instance's impacts.
        /// </summary>
        private static ParticleSystem spray;
        /// <summary>
        /// Shared by all instances and created on first use; Cleanup does not destroy these two.
        /// </summary>
        private static Material lineMat;
        private static Material starMat;

        private CharacterBody caster;
        private CharacterBody vBody;
        private GameObject victim;
        private HealthComponent vHealth;
        private Transform vModel;
        private Animator vAnim;
        /// <summary>
        /// animFrozen marks that this instance set the victim's animator speed to zero; animSpeed0
        /// holds the speed to put back.
        /// </summary>
        private bool animFrozen;
        private float animSpeed0 = 1f;
        private bool collapsed;
        private bool cleaned;
        private float t0;
        /// <summary>
        /// Stays at -1 until Collapse records the Age at which the collapse began.
        /// </summary>
        private float collapseAt = -1f;
        /// <summary>
        /// Number of Sync calls so far, which picks the expected timeline time for the next one.
        /// </summary>
        private int ticksSeen;
        /// <summary>
        /// rV is the victim's larger horizontal half-extent and hV its height, both clamped in
        /// Init; most sizes below scale from them.
        /// </summary>
        private float rV;
        private float hV;
        /// <summary>
        /// Full upward offset the victim model reaches; zero for bosses, models without a
        /// transform, or victims with no ground under them.
        /// </summary>
        private float lift;
        /// <summary>
        /// World height of the floor under the centre. FitFloor may raise it, and PlaneY tilts it
        /// by slopeX and slopeZ.
        /// </summary>
        private float floorY;
        /// <summary>
        /// centre0 is the floor point under the core at start, vPos0 the victim's position then,
        /// core0 its core point; all three are used as fixed references for later offsets.
        /// </summary>
        private Vector3 centre0;
        private Vector3 vPos0;
        private Vector3 core0;
        /// <summary>
        /// Horizontal unit vector from the victim toward the caster; lateral is perpendicular to it
        /// in the horizontal plane.
        /// </summary>
        private Vector3 toCaster;
        private Vector3 lateral;
        private Material backNegMat;
        private Material backTintMat;
        private Transform backNeg;
        private Transform backTint;
        private Transform dome;
        private Transform bubble;
        private Transform halo;
        private Transform floor;
        private Transform moonRoot;
        private Transform glow;
        private Transform cross;
        private Transform eye;
        private Transform[] shard;
        private Vector2[] shardSpin;
        private Material domeMat;
        private Material bubbleMat;
        private Material haloMat;
        private Material floorMat;
        private Material moonMat;
        private Material glowMat;
        private Material eyeMat;
        private Material ropeMat;
        private Material crossMat;
        private Mesh domeMesh;
        private Color32[] domeCols;
        private Light moonLight;
        private Light fillLight;
        private Transform[] mist;
        private Transform[] streak;
        private Material mistMat;
        private Material streakMat;
        private Material drainMat;
        private Transform drainPart;
        private Renderer crossR;
        private float postH;
        private Vector3 moonBack;
        private Transform[] ropes;
        private Vector3[] ropeA;
        private Vector3[] ropeB;
        /// <summary>
        /// jolt is a small spring displacement added to the model and rope ends; each Impact kicks
        /// joltVel and TickVictim damps it back to zero.
        /// </summary>
        private Vector3 jolt;
        private Vector3 joltVel;
        /// <summary>
        /// basePos is the model position without the offset, lastWritten the offset position last
        /// set, and wrote whether any was set.
        /// </summary>
        private Vector3 basePos;
        private Vector3 lastWritten;
        private bool wrote;
        /// <summary>
        /// Current share of lift in world units, eased in and out by TickVictim.
        /// </summary>
        private float liftNow;
        /// <summary>
        /// Index of the next entry of Tsk.Stabs still to be played.
        /// </summary>
        private int nextStab;
        private bool finalDone;
        private bool droneOn;
        private bool swingDone;
        private Vector3 lastCentre;
        /// <summary>
        /// Gradient of the fitted floor plane along world x and z; both stay zero when FitFloor
        /// does not fit.
        /// </summary>
        private float slopeX;
        private float slopeZ;
        /// <summary>
        /// Height of the victim's top above floorY, lift included; sets the cross and moon heights.
        /// </summary>
        private float topH;
        private Transform[] ripple;
        private Renderer[] rippleR;
        private Material rippleMat;
        private MaterialPropertyBlock rippleBlock;
        /// <summary>
        /// crossBeam holds half the beam span in x and the beam height in y; crossHome is the
        /// cross's horizontal offset from the centre once risen.
        /// </summary>
        private Vector3 crossBeam;
        private Vector3 crossHome;
        /// <summary>
        /// Whether ApplyModelOffset may write the model position; TickVictim sets it each frame.
        /// </summary>
        private bool offsetOn;
        /// <summary>
        /// Rotation from world up to the fitted floor normal, applied to the dome, floor, mist and
        /// ripples.
        /// </summary>
        private Quaternion tilt = Quaternion.identity;
        private float appScale = 1f;

        private readonly VictimLook look = new VictimLook();
        private readonly List<Apparition> apps = new List<Apparition>();
        /// <summary>
        /// Per apparition, the timeline times at which it stabs, with the final stab time last;
        /// indices match apps, formed and burst.
        /// </summary>
        private readonly List<List<float>> hits = new List<List<float>>();
        private readonly List<bool> formed = new List<bool>();
        private readonly List<bool> burst = new List<bool>();

        public bool Boss { get; private set; }

        /// <summary>
        /// Dome radius, clamped in Init to the range 8.5 to 22.
        /// </summary>
        public float R { get; private set; }

        /// <summary>
        /// Follows the host transform, which LateUpdate moves with the victim.
        /// </summary>
        public Vector3 Centre
        {
            get { return transform.position; }
        }

        /// <summary>
        /// Victim core now: the host position plus the starting core-to-centre offset, raised by
        /// the current lift.
        /// </summary>
        public Vector3 Core
        {
            get { return Centre + (core0 - centre0) + Vector3.up * liftNow; }
        }

        /// <summary>
        /// Seconds since t0; Sync shifts t0, so Age can jump by up to 0.4 seconds.
        /// </summary>
        public float Age
        {
            get { return Time.time - t0; }
        }

        /// <summary>
        /// Sounds play on the caster when it is the local player-controlled body with authority,
        /// otherwise on this host object.
        /// </summary>
        private GameObject SoundSource
        {
            get
            {
                if (!caster || !caster.hasEffectiveAuthority || !caster.isPlayerControlled)
                {
                    return gameObject;
                }
                return caster.gameObject;
            }
        }

        /// <summary>
        /// Creates and registers the sequence for a victim, or returns null for a missing victim,
        /// in batch mode, or when Init throws.
        /// </summary>
        public static Nightmare Begin(CharacterBody caster, GameObject victim, int seed)
        {
            if (!victim || Application.isBatchMode)
            {
                return null;
            }

            // An existing sequence on the same victim is cleaned and destroyed first, so its entry
            // is replaced rather than duplicated.
            Nightmare previous;
            if (active.TryGetValue(victim, out previous) && previous)
            {
                previous.Cleanup();
                Destroy(previous.gameObject);
            }

            GameObject host = new GameObject("ItachiNightmare");
            Nightmare nightmare = host.AddComponent<Nightmare>();
            // A failure in Init cleans up whatever was built and destroys the host; the map, Last
            // and Built are left unchanged.
            try
            {
                nightmare.Init(caster, victim, seed);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("ITACHI_TSK nightmare init " + e);
                nightmare.Cleanup();
                Destroy(host);
                return null;
            }

            active[victim] = nightmare;
            Last = nightmare;
            Built++;
            if (!hooked)
            {
                hooked = true;
                Camera.onPreCull += PreCull;
            }
            return nightmare;
        }

        /// <summary>
        /// Before each camera culls, every live, uncleaned instance reasserts its look and writes
        /// its model offset again, so the lift holds at render time even if the model was moved
        /// after LateUpdate.
        /// </summary>
        private static void PreCull(Camera camera)
        {
            foreach (KeyValuePair<GameObject, Nightmare> pair in active)
            {
                if (pair.Value && !pair.Value.cleaned)
                {
                    pair.Value.look.Reassert();
                    pair.Value.ApplyModelOffset();
                }
            }
        }

        /// <summary>
        /// Returns null for a null victim, no entry, or an entry whose component was destroyed.
        /// </summary>
        public static Nightmare For(GameObject victim)
        {
            Nightmare nightmare;
            if (!victim || !active.TryGetValue(victim, out nightmare) || !nightmare)
            {
                return null;
            }
            return nightmare;
        }

        /// <summary>
        /// Uses the body's hurtbox group when there is one, else every HurtBox under the victim,
        /// keeping only enabled colliders on active objects. The list may be empty.
        /// </summary>
        private List<Collider> Colliders()
        {
            List<Collider> result = new List<Collider>();
            HurtBox[] boxes = vBody && vBody.hurtBoxGroup ? vBody.hurtBoxGroup.hurtBoxes : victim.GetComponentsInChildren<HurtBox>();
            if (boxes != null)
            {
                foreach (HurtBox box in boxes)
                {
                    if (box && box.collider && box.collider.enabled && box.gameObject.activeInHierarchy)
                    {
                        result.Add(box.collider);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds where a ray from outside the victim, aimed back at aim along -outward, first meets
        /// any of its colliders, which gives the outermost surface point. For rV 1, the ray starts
        /// 6 units out and is 6.5 long, so it can reach 0.5 past aim.
        /// </summary>
        private static Vector3 Surface(List<Collider> cols, Vector3 aim, Vector3 outward, float rV)
        {
            float reach = rV * 2f + 4f;
            Vector3 start = aim + outward * reach;
            Ray ray = new Ray(start, -outward);
            float nearest = float.MaxValue;
            foreach (Collider col in cols)
            {
                RaycastHit hit;
                if (col && col.Raycast(ray, out hit, reach + 0.5f) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }
            // With no hit, the point falls back to a short step out from aim: for rV 0.5 it is
            // min(0.3, 0.5) = 0.3.
            if (!(nearest < float.MaxValue))
            {
                return aim + outward * Mathf.Min(rV * 0.6f, 0.5f);
            }
            // Start minus the nearest hit distance is the hit point itself.
            return start - outward * nearest;
        }

        /// <summary>
        /// Steps depend on order: the bounds give core0, rV and hV; the ground ray gives floorY and
        /// R; FitFloor needs R and may move floorY, and lift uses the result. BuildSet sets
        /// crossHome and crossBeam, which BuildRopes reads, and PlaceApparitions uses PlaneY.
        /// </summary>
        private void Init(CharacterBody casterBody, GameObject victimObj, int seed)
        {
            caster = casterBody;
            victim = victimObj;
            t0 = Time.time;
            vHealth = victim.GetComponent<HealthComponent>();
            vBody = victim.GetComponent<CharacterBody>();
            vModel = vBody && vBody.modelLocator ? vBody.modelLocator.modelTransform : null;
            Boss = Tsk.IsBoss(vBody);

            List<Collider> cols = Colliders();
            // With no colliders the bounds stay a 0.8-unit cube around the core point.
            Bounds bounds = new Bounds(vBody ? vBody.corePosition : victim.transform.position, Vector3.one * 0.8f);
            bool first = true;
            foreach (Collider col in cols)
            {
                if (first)
                {
                    bounds = col.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }

            // A core position from the body that lies outside the collider bounds is replaced by
            // the bounds centre.
            core0 = vBody ? vBody.corePosition : bounds.center;
            if (!bounds.Contains(core0))
            {
                core0 = bounds.center;
            }
            // Example: extents (0.5, 1, 0.4) and height 2 give rV 0.5 and hV 2.
            rV = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.35f, 9f);
            hV = Mathf.Clamp(bounds.size.y, 0.6f, 30f);

            float bottom = bounds.min.y;
            RaycastHit ground;
            // Probes the world layer only, ignoring triggers, from 0.5 above the bounds bottom, so
            // ground up to 2.9 below the bottom counts.
            bool grounded = Physics.Raycast(new Vector3(core0.x, bottom + 0.5f, core0.z), Vector3.down, out ground, 3.4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // Without ground the floor goes to whichever is lower: 0.45 below the bounds bottom or
            // 1.3 below the core.
            floorY = grounded ? ground.point.y + 0.05f : Mathf.Min(bottom - 0.45f, core0.y - 1.3f);
            // Example: rV 0.5 and hV 2 give max(7.7, 5.6) = 7.7, raised to 8.5; rV 9 and hV 30
            // give 33.6, cut to 22.
            R = Mathf.Clamp(Mathf.Max(rV + 7.2f, hV + 3.6f), 8.5f, 22f);
            if (grounded)
            {
                FitFloor(new Vector3(core0.x, ground.point.y, core0.z));
            }

            bool canLift = !Boss && vModel && grounded;
            // Lift is enough to put the feet a height-scaled margin above the floor or the core
            // 1.3 above it. Example: floor 0, bottom 0, hV 1.8, core 0.9 gives max(0.5, 0.4) =
            // 0.5, then clamped to [0, LiftMax].
            lift = canLift ? Mathf.Clamp(Mathf.Max(floorY + 0.5f * Mathf.Clamp(hV / 1.8f, 0.6f, 1.5f) - bottom, floorY + 1.3f - core0.y), 0f, Tsk.LiftMax) : 0f;

            centre0 = new Vector3(core0.x, floorY, core0.z);
            vPos0 = victim.transform.position;
            transform.position = centre0;
            lastCentre = centre0;

            // Flattened to the horizontal; a missing caster or one almost straight above or below
            // the victim falls back to world forward.
            toCaster = caster ? caster.corePosition - core0 : Vector3.forward;
            toCaster.y = 0f;
            if (toCaster.sqrMagnitude < 0.01f)
            {
                toCaster = Vector3.forward;
            }
            toCaster.Normalize();
            lateral = Vector3.Cross(Vector3.up, toCaster);
            // Starts opposite the caster; LateUpdate eases it toward the direction away from the
            // camera.
            moonBack = -toCaster;

            if (vModel)
            {
                vAnim = vModel.GetComponent<Animator>();
                if (!vAnim)
                {
                    vAnim = vModel.GetComponentInChildren<Animator>();
                }
            }

            topH = bounds.max.y - floorY + lift;
            BuildSet(topH);
            BuildRopes(cols);
            PlaceApparitions(cols);

            Plugin.Log.LogInfo("ITACHI_TSK nightmare victim=" + victim.name
                + " boss=" + Boss
                + " r=" + rV.ToString("0.0")
                + " h=" + hV.ToString("0.0")
                + " lift=" + lift.ToString("0.00")
                + " dome=" + R.ToString("0.0")
                + " apparitions=" + apps.Count
                + " grounded=" + grounded);
        }

        /// <summary>
        /// Height of the fitted floor plane at p; this is flat at floorY when no slope was fitted.
        /// </summary>
        private float PlaneY(Vector3 p)
        {
            return floorY + slopeX * (p.x - centre0.x) + slopeZ * (p.z - centre0.z);
        }

        /// <summary>
        /// Samples the ground at the centre and on three rings at 0.3, 0.6 and 0.9 of R, eight rays
        /// each, then least-squares fits a plane through the heights relative to c. Slopes, floorY
        /// and tilt change only when at least 6 samples hit and the fit is well conditioned.
        /// </summary>
        private void FitFloor(Vector3 c)
        {
            List<Vector3> samples = new List<Vector3> { Vector3.zero };
            int mask = LayerIndex.world.mask;
            foreach (float ring in new float[] { 0.3f, 0.6f, 0.9f })
            {
                for (int step = 0; step < 8; step++)
                {
                    // Adding the ring fraction to the step turns each ring slightly, so rings do
                    // not line up: step 0 on ring 0.3 is at 0.3 × 45° = 13.5°.
                    float angle = (step + ring) * Mathf.PI / 4f;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (R * ring);
                    RaycastHit hit;
                    if (Physics.Raycast(c + offset + Vector3.up * 7f, Vector3.down, out hit, 15f, mask, QueryTriggerInteraction.Ignore))
                    {
                        samples.Add(new Vector3(offset.x, hit.point.y - c.y, offset.z));
                    }
                }
            }
            if (samples.Count < 6)
            {
                return;
            }

            // Normal equations for y = sx·x + sz·z with y centred on its mean, solved below by
            // Cramer's rule for the 2×2 system.
            float sxx = 0f;
            float szz = 0f;
            float sxz = 0f;
            float sxy = 0f;
            float szy = 0f;
            float meanY = 0f;
            foreach (Vector3 s in samples)
            {
                meanY += s.y;
            }
            meanY /= samples.Count;
            foreach (Vector3 s in samples)
            {
                sxx += s.x * s.x;
                szz += s.z * s.z;
                sxz += s.x * s.z;
                sxy += s.x * (s.y - meanY);
                szy += s.z * (s.y - meanY);
            }

            float det = sxx * szz - sxz * sxz;
            // A near-zero determinant, as when all hits lie along one line, leaves the floor flat.
            if (Mathf.Abs(det) < 0.001f)
            {
                return;
            }
            float sx = (sxy * szz - szy * sxz) / det;
            float sz = (szy * sxx - sxy * sxz) / det;
            float slope = Mathf.Sqrt(sx * sx + sz * sz);
            // The slope magnitude is capped at the tangent of a fixed angle, scaling both
            // components so the downhill direction is kept.
            float maxSlope = Mathf.Tan(0.41887903f);
            if (slope > maxSlope)
            {
                sx *= maxSlope / slope;
                sz *= maxSlope / slope;
            }

            // Finds the highest sample above the fitted plane within 0.75R. The centre sample
            // always qualifies, so the value is at least 0, and floorY rises by it, capped at 0.7,
            // plus 0.06.
            float highest = float.MinValue;
            foreach (Vector3 s in samples)
            {
                if (new Vector2(s.x, s.z).magnitude < R * 0.75f)
                {
                    highest = Mathf.Max(highest, s.y - sx * s.x - sz * s.z);
                }
            }

            slopeX = sx;
            slopeZ = sz;
            floorY = c.y + Mathf.Clamp(highest, 0f, 0.7f) + 0.06f;
            // Tilt turns world up onto the plane's normal (-sx, 1, -sz).
            tilt = Quaternion.FromToRotation(Vector3.up, new Vector3(-sx, 1f, -sz).normalized);
        }

        /// <summary>
        /// Child of the host with zero local offset, using shared mesh and material, with shadows
        /// neither cast nor received.
        /// </summary>
        private Transform Part(string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Builds the dome, backdrop spheres, halo, floor, mist, moon shards, eye, lights and
        /// cross, all as children of the host and scaled later by LateUpdate. Materials made here
        /// belong to this instance and are destroyed in Cleanup.
        /// </summary>
        private void BuildSet(float topH)
        {
            // The sphere is copied so this instance can own its vertex colours; its bounds are
            // fixed to a 2-unit cube around the origin.
            domeMesh = Instantiate(NightFx.Sphere);
            domeMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            domeCols = new Color32[domeMesh.vertexCount];
            // Starts fully opaque white; when Tsk.VertexAlpha is set, LateUpdate rewrites each
            // alpha every frame.
            for (int i = 0; i < domeCols.Length; i++)
            {
                domeCols[i] = new Color32(255, 255, 255, 255);
            }
            domeMesh.colors32 = domeCols;

            domeMat = NightFx.Unlit(NightFx.Sky, NightFx.QDome, false, 1);
            dome = Part("dome", domeMesh, domeMat);
            bubbleMat = NightFx.Invert(NightFx.QBubble, 2);
            bubble = Part("bubble", NightFx.Sphere, bubbleMat);
            drainMat = NightFx.Gain(2974, 2);
            drainPart = Part("drain", NightFx.Sphere, drainMat);
            backNegMat = NightFx.Invert(2977, 1);
            backNeg = Part("backdrop negative", NightFx.Sphere, backNegMat);
            backTintMat = NightFx.Gain(2978, 1);
            backTint = Part("backdrop red", NightFx.Sphere, backTintMat);
            haloMat = NightFx.Unlit(NightFx.HaloTex, NightFx.QHalo, false, 0);
            halo = Part("halo", Fx.QuadMesh, haloMat);
            floorMat = NightFx.Unlit(NightFx.FloorTex, NightFx.QFloor, false, 0);
            floor = Part("floor", Fx.QuadMesh, floorMat);
            // The quad is laid flat, then tilted to the fitted plane and raised 0.02 above it.
            floor.localRotation = tilt * Quaternion.Euler(90f, 0f, 0f);
            floor.localPosition = Vector3.up * 0.02f;
            dome.localRotation = tilt;

            GameObject fillObj = new GameObject("fill light");
            fillObj.transform.SetParent(transform, false);
            fillLight = fillObj.AddComponent<Light>();
            fillLight.type = LightType.Point;
            fillLight.color = new Color(1f, 0.86f, 0.88f);
            fillLight.shadows = LightShadows.None;
            fillLight.intensity = 0f;
            // Lights start dark; LateUpdate fades them in with the moon.
            fillLight.range = R * 0.9f;

            mistMat = NightFx.Unlit(NightFx.MistTex, NightFx.QMist, false, 0);
            mist = new Transform[5];
            for (int i = 0; i < mist.Length; i++)
            {
                mist[i] = Part("mist", Fx.QuadMesh, mistMat);
                // Each mist layer is turned 115° further about its normal and stacked evenly up to
                // MistTop: five layers sit at 1/5 up to 5/5 of it.
                mist[i].localRotation = tilt * Quaternion.Euler(90f, i * 115f, 0f);
                mist[i].localPosition = tilt * Vector3.up * (Tsk.MistTop * (i + 1) / mist.Length);
            }

            streakMat = NightFx.Unlit(NightFx.StreakTex, NightFx.QStreak, false, 0);
            streak = new Transform[2];
            for (int i = 0; i < streak.Length; i++)
            {
                streak[i] = Part("cloud streak", Fx.QuadMesh, streakMat);
            }

            glowMat = NightFx.Unlit(Fx.Soft, NightFx.QMoonGlow, true, 0);
            glow = Part("moon glow", Fx.QuadMesh, glowMat);
            moonMat = NightFx.Unlit(NightFx.MoonTex, NightFx.QMoon, false, 0);
            GameObject moonObj = new GameObject("moon");
            moonObj.transform.SetParent(transform, false);
            moonRoot = moonObj.transform;

            Mesh[] shardMeshes = NightFx.MoonShards;
            shard = new Transform[shardMeshes.Length];
            shardSpin = new Vector2[shardMeshes.Length];
            // Fixed seed, so shard spin is the same on every cast. x in [-1, 1] sets spin rate and
            // direction, and y in [0.7, 1.3] sets outward speed.
            System.Random rng = new System.Random(3);
            for (int i = 0; i < shardMeshes.Length; i++)
            {
                GameObject piece = new GameObject("shard");
                piece.transform.SetParent(moonRoot, false);
                piece.AddComponent<MeshFilter>().sharedMesh = shardMeshes[i];
                MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = moonMat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                shard[i] = piece.transform;
                shardSpin[i] = new Vector2((float)rng.NextDouble() * 2f - 1f, 0.7f + (float)rng.NextDouble() * 0.6f);
            }

            eyeMat = NightFx.Unlit(NightFx.Mangekyo, 3000, false, 0);
            eye = Part("mangekyo", Fx.QuadMesh, eyeMat);

            GameObject moonLightObj = new GameObject("moon light");
            moonLightObj.transform.SetParent(transform, false);
            moonLight = moonLightObj.AddComponent<Light>();
            moonLight.type = LightType.Point;
            moonLight.color = new Color(1f, 0.1f, 0.08f);
            moonLight.shadows = LightShadows.None;
            moonLight.intensity = 0f;
            moonLight.range = R * Tsk.LightRange;

            // Cross dimensions scale with height. Example: hV 1.8, rV 0.5, topH 2.3 give size 1,
            // thickness 0.3, top 3.05, beam height max(1.832, 1.952) = 1.952, span 2.3 and post
            // 2.09.
            float size = Mathf.Clamp(hV / 1.8f, 0.75f, 6f);
            float thickness = Mathf.Min(0.3f * size, 1f);
            float top = topH + 0.75f * size;
            float beamHeight = Mathf.Max(topH - 0.26f * hV, top * 0.64f);
            float beamSpan = Mathf.Max(2f * size, rV * 2f + 1.3f * size);
            postH = beamHeight + thickness * 0.46f;

            crossMat = NightFx.Lit(new Color(Tsk.CrossGray, Tsk.CrossGray, Tsk.CrossGray * 1.03f), NightFx.Grain, 0.05f);
            NightFx.Glow(crossMat, new Color(0.55f, 0.5f, 0.52f), 0.25f);
            cross = Part("cross", NightFx.CrossMesh(postH, beamSpan, beamHeight, thickness), crossMat);
            crossR = cross.GetComponent<Renderer>();
            crossR.shadowCastingMode = ShadowCastingMode.On;
            // The cross stands behind the victim, away from the caster, sunk postH + 0.4 below the
            // floor so it starts hidden; LateUpdate raises it toward crossHome.
            cross.localPosition = -toCaster * (rV * 0.78f + thickness * 0.6f) - Vector3.up * (postH + 0.4f);
            cross.localRotation = Quaternion.LookRotation(toCaster);
            crossBeam = new Vector3(beamSpan * 0.5f, beamHeight, 0f);
            crossHome = -toCaster * (rV * 0.78f + thickness * 0.6f);
        }

        /// <summary>
        /// No ropes for bosses; ropes stays null and LateUpdate skips them. End points are stored
        /// relative to centre0 so they travel with the host.
        /// </summary>
        private void BuildRopes(List<Collider> cols)
        {
            if (Boss)
            {
                return;
            }
            ropeMat = NightFx.Unlit(NightFx.RopeTex, NightFx.QRope, false, 0);
            ropeMat.SetColor("_TintColor", new Color(RopeTint, RopeTint * 0.9f, RopeTint * 0.92f, 0f));

            Vector3 raised = Vector3.up * lift;
            // Points on the victim include the full lift, since the model is raised to meet them;
            // LateUpdate pulls them down by any lift not yet applied.
            Vector3 upperRight = Surface(cols, core0 + Vector3.up * hV * 0.18f, lateral, rV) + raised;
            Vector3 upperLeft = Surface(cols, core0 + Vector3.up * hV * 0.18f, -lateral, rV) + raised;
            Vector3 lowerRight = Surface(cols, core0 - Vector3.up * hV * 0.12f, lateral, rV) + raised;
            Vector3 lowerLeft = Surface(cols, core0 - Vector3.up * hV * 0.12f, -lateral, rV) + raised;
            Vector3 lowerFront = Surface(cols, core0 - Vector3.up * hV * 0.12f, toCaster, rV) + raised + toCaster * 0.04f;
            Vector3 beamRight = centre0 + crossHome + lateral * crossBeam.x * 0.92f + Vector3.up * crossBeam.y;
            Vector3 beamLeft = centre0 + crossHome - lateral * crossBeam.x * 0.92f + Vector3.up * crossBeam.y;

            // Pairs A[i] to B[i]: each beam end to the upper body on its side, then two lower
            // ropes wrapping the front of the body from side to side.
            ropeA = new Vector3[] { beamRight, beamLeft, lowerRight, lowerFront };
            ropeB = new Vector3[] { upperRight, upperLeft, lowerFront, lowerLeft };
            ropes = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                ropes[i] = Part("rope", Fx.QuadMesh, ropeMat);
                ropeA[i] -= centre0;
                ropeB[i] -= centre0;
            }
        }

        /// <summary>
        /// Places one apparition per entry of Tsk.Angles, turned from the caster direction about
        /// up, and stops early if Apparition.Get returns null. The ripple arrays are sized to the
        /// angles, but only the first apps.Count slots are filled.
        /// </summary>
        private void PlaceApparitions(List<Collider> cols)
        {
            float[] angles = Tsk.Angles;
            // Example: hV 2 gives 2/4.2, raised to the minimum of 1.
            appScale = Mathf.Clamp(hV / 4.2f, 1f, Tsk.AppMaxScale);
            rippleMat = NightFx.Unlit(Fx.Ring, 2987, true, 0);
            rippleMat.SetColor("_TintColor", new Color(0.55f, 0.03f, 0.04f, 0f));
            ripple = new Transform[angles.Length];
            rippleR = new Renderer[angles.Length];
            rippleBlock = new MaterialPropertyBlock();

            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(angles[i], Vector3.up) * toCaster;
                // The height factor scales with the victim: hV 2 gives 0.7, so each Tsk.Heights
                // entry is multiplied by 0.7.
                float height = Tsk.Heights[i % Tsk.Heights.Length] * Mathf.Clamp(hV * 0.35f, 0.35f, 1.4f);
                Vector3 aim = core0 + Vector3.up * height;
                Vector3 surface = Surface(cols, aim, dir, rV);
                // The spot moves inward from the surface by at most 0.36·appScale and never more
                // than 85% of the way to aim.
                float gap = Mathf.Min(0.36f * appScale, Vector3.Distance(surface, aim) * 0.85f);
                Vector3 spot = surface - dir * gap + Vector3.up * lift;

                Apparition app = Apparition.Get();
                if (app == null)
                {
                    break;
                }
                CharVisual visual = CharVisual.Find(caster);
                app.Wear(visual ? visual.ShownSkin : 0);
                app.Scale = appScale;
                // Ground height is read off the floor plane 1.7·appScale further out along dir
                // from the spot.
                app.Place(spot, -dir, PlaneY(spot + dir * 1.7f * appScale));
                app.Pose(0f, 0f);
                apps.Add(app);
                hits.Add(new List<float>());
                formed.Add(false);
                burst.Add(false);

                int index = apps.Count - 1;
                ripple[index] = Part("ripple", Fx.QuadMesh, rippleMat);
                ripple[index].rotation = tilt * Quaternion.Euler(90f, 0f, 0f);
                rippleR[index] = ripple[index].GetComponent<Renderer>();
            }

            // Without apparitions no hit lists are built; the stab loop in LateUpdate is guarded
            // by the same count.
            if (apps.Count == 0)
            {
                return;
            }
            // Each stab time goes to the apparition Who picks, then every apparition gets the
            // final stab time as its last entry, which ThrustExtent holds longest.
            for (int stab = 0; stab < Tsk.Stabs.Length; stab++)
            {
                hits[Who(stab)].Add(Tsk.Stabs[stab]);
            }
            foreach (List<float> list in hits)
            {
                list.Add(Tsk.TFinalStab);
            }
        }

        /// <summary>
        /// Cycles Tsk.Order by stab index, then wraps into the apparition count. Example: 3 entries
        /// and 2 apparitions, so stab 4 uses Order[1] % 2.
        /// </summary>
        private int Who(int stab)
        {
            return Tsk.Order[stab % Tsk.Order.Length] % apps.Count;
        }

        /// <summary>
        /// Pose extent at time t for one apparition: the first hit window containing t decides it,
        /// and 0 is returned outside all windows. Extent runs from drawn back (-Draw) to fully
        /// thrust (1).
        /// </summary>
        private float ThrustExtent(List<float> list, float t, bool collapsedNow)
        {
            for (int i = 0; i < list.Count; i++)
            {
                float hit = list[i];
                bool last = i == list.Count - 1;
                float anticStart = hit - Tsk.Thrust - Tsk.Antic;
                float thrustStart = hit - Tsk.Thrust;
                // The final hit holds until well after the collapse time, so that apparition stays
                // extended until it fades.
                float holdEnd = last ? Tsk.TCollapse + 9f : hit + Tsk.Hold;
                float retractEnd = holdEnd + Tsk.Retract;
                if (t < anticStart || t > retractEnd)
                {
                    continue;
                }
                if (t < thrustStart)
                {
                    // k·(2 − k) eases out, so drawing back is fast at first and slows to -Draw.
                    float k = (t - anticStart) / Tsk.Antic;
                    return -Tsk.Draw * (k * (2f - k));
                }
                if (t < hit)
                {
                    // k raised to 1.6 makes the thrust speed up toward the hit.
                    float k = (t - thrustStart) / Tsk.Thrust;
                    return Mathf.Lerp(-Tsk.Draw, 1f, Mathf.Pow(k, 1.6f));
                }
                if (t < holdEnd)
                {
                    // A small decaying wobble after impact: 0.03 seconds in, e^-0.54 ≈ 0.58 and
                    // sin(1.65) ≈ 1 give an extent of about 1.029.
                    float since = t - hit;
                    return 1f + 0.05f * Mathf.Exp(-since * 18f) * Mathf.Sin(since * 55f);
                }
                return 1f - Tsk.Smooth((t - holdEnd) / Tsk.Retract);
            }
            return 0f;
        }

        /// <summary>
        /// Order within the frame: collapse and end checks, following the victim, then dome,
        /// backdrops, floor, moon, eye and cross, then TickVictim before the ropes so liftNow and
        /// jolt are current, then apparitions and stab events.
        /// </summary>
        private void LateUpdate()
        {
            if (cleaned)
            {
                return;
            }
            float age = Age;
            Camera cam = Fx.Cam();
            bool victimGone = !victim || (vHealth && !vHealth.alive);
            bool casterGone = !caster || !caster.healthComponent || !caster.healthComponent.alive;
            // Collapse happens once, on schedule or as soon as the victim dies or goes missing, or
            // the caster loses its health component or dies.
            if (!collapsed && (age >= Tsk.TCollapse || victimGone || casterGone))
            {
                Collapse(age, victimGone);
            }
            // Ends at TEnd, or after an early collapse once the same post-collapse span TEnd −
            // TCollapse has passed.
            if (age > Tsk.TEnd || (collapsed && age - collapseAt > Tsk.TEnd - Tsk.TCollapse))
            {
                Cleanup();
                Destroy(gameObject);
                return;
            }

            if (victim)
            {
                // The host moves by the victim's displacement since Init, so the set travels with
                // it.
                transform.position = centre0 + (victim.transform.position - vPos0);
            }
            // Apparitions are shifted by the same per-frame delta as the host.
            Vector3 moved = transform.position - lastCentre;
            lastCentre = transform.position;
            if (moved.sqrMagnitude > 0f)
            {
                foreach (Apparition app in apps)
                {
                    app.Shift(moved);
                }
            }

            // form eases 0 to 1 between TForm and TFormed; breakT runs 0 to 1 over 0.3 seconds
            // after collapse; shown is the product used for most alphas.
            float form = Tsk.Smooth((age - Tsk.TForm) / (Tsk.TFormed - Tsk.TForm));
            float breakT = collapsed ? Mathf.Clamp01((age - collapseAt) / 0.3f) : 0f;
            float shown = form * (1f - Tsk.Smooth(breakT));
            // While forming the radius eases out from 0.28R to R: form 0.5 gives 0.28 + 0.72 ×
            // 0.75 = 0.82R. After collapse it swells to 1.18R.
            float radius = R * (collapsed ? 1f + 0.18f * breakT : Mathf.Lerp(0.28f, 1f, 1f - (1f - form) * (1f - form)));
            // With no camera, a point 20 units toward the caster and 3 up stands in for the camera
            // position.
            Vector3 camPos = cam ? cam.transform.position : Centre + toCaster * 20f + Vector3.up * 3f;
            float camDist = Vector3.Distance(camPos, Centre);
            bool ownView = caster && caster.hasEffectiveAuthority && caster.isPlayerControlled;
            // 1 when the camera is inside the radius, falling to 0 when it is 12% of the radius
            // plus 0.01 beyond it. Example: R 10 and distance 10.6 give 1 − 0.6/1.21 ≈ 0.50.
            float inside = 1f - Mathf.Clamp01((camDist - radius) / (radius * 0.12f + 0.01f));
            float insideGain = Mathf.Lerp(1f, ownView ? Tsk.InsideCaster : Tsk.InsideOther, inside);

            dome.localScale = Vector3.one * radius;
            domeMat.mainTextureOffset = new Vector2(age * 0.012f, 0f);
            float domeGain = Tsk.DomeGain;
            domeMat.SetColor("_TintColor", new Color(domeGain, domeGain, domeGain, shown * Tsk.DomeAlpha * insideGain));
            // Per-vertex alpha from how far each tilted sphere normal points away from the camera,
            // so the far wall is opaque; facing at 0.38 or more maps to Smooth(1). This indexes
            // SphereNormals with the dome's vertex count.
            if (Tsk.VertexAlpha)
            {
                Vector3[] normals = NightFx.SphereNormals;
                Vector3 centre = Centre;
                for (int v = 0; v < domeCols.Length; v++)
                {
                    Vector3 normal = tilt * normals[v];
                    Vector3 toVertex = centre + normal * radius - camPos;
                    float facing = Vector3.Dot(normal, toVertex) / Mathf.Max(0.001f, toVertex.magnitude);
                    domeCols[v].a = (byte)(255f * Tsk.Smooth(facing / 0.38f));
                }
                domeMesh.colors32 = domeCols;
            }

            // The two backdrop spheres sit just inside the dome and are turned off when their
            // strength falls below 0.01.
            backNeg.localScale = Vector3.one * (radius * 0.995f);
            float negative = Tsk.BackNeg * shown;
            NightFx.SetInvert(backNegMat, negative);
            backNeg.gameObject.SetActive(negative > 0.01f);
            backTint.localScale = Vector3.one * (radius * 0.993f);
            Color tint = Color.Lerp(Color.white, new Color(Tsk.BackTintR, Tsk.BackTintG, Tsk.BackTintB, 1f), negative);
            backTintMat.SetColor("_TintColor", new Color(tint.r * Tsk.InvertGain, tint.g * Tsk.InvertGain, tint.b * Tsk.InvertGain, 1f));
            backTint.gameObject.SetActive(negative > 0.01f);

            // The drain rises and falls as a sine over forming, zero at both ends. After collapse
            // it eases from 1 to 0 over 0.26 seconds.
            float formLinear = Mathf.Clamp01((age - Tsk.TForm) / (Tsk.TFormed - Tsk.TForm + 0.04f));
            float drain = collapsed ? 1f - Tsk.Smooth((age - collapseAt) / 0.26f) : Mathf.Sin(formLinear * Mathf.PI);
            // The inverted bubble flashes for 0.55·FlashTime after collapse, and during forming
            // only when FormFlash is set.
            bool flash = collapsed ? age - collapseAt < Tsk.FlashTime * 0.55f : Tsk.FormFlash && age >= Tsk.TForm && age < Tsk.TForm + Tsk.FlashTime;
            // After collapse the bubble grows from R to 1.3R over 0.22 seconds.
            float bubbleRadius = collapsed ? R * (1f + 0.3f * Mathf.Clamp01((age - collapseAt) / 0.22f)) : radius * 1.03f;
            bubble.localScale = Vector3.one * bubbleRadius;
            NightFx.SetInvert(bubbleMat, flash ? Tsk.FlashK : 0f);
            bubble.gameObject.SetActive(flash);
            drainPart.localScale = Vector3.one * bubbleRadius;
            drainMat.SetColor("_TintColor", Color.Lerp(Color.white, new Color(Tsk.DrainR, Tsk.DrainG, Tsk.DrainB, 1f), Mathf.Clamp01(drain * Tsk.DrainK)));
            drainPart.gameObject.SetActive(drain > 0.01f);

            if (cam)
            {
                halo.rotation = cam.transform.rotation;
            }
            // The halo faces the camera at the centre and fades out as the camera moves inside.
            halo.position = Centre;
            halo.localScale = Vector3.one * (radius * 2f / 0.8f);
            haloMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, shown * Tsk.HaloAlpha * (1f - inside)));

            // Camera height above the fitted plane through the current centre; the floor shows
            // only above it and the mist only above MistTop.
            float camHeight = camPos.y - (Centre.y + slopeX * (camPos.x - Centre.x) + slopeZ * (camPos.z - Centre.z));
            float aboveFloor = Tsk.Smooth(camHeight - 0.3f);
            float aboveMist = Tsk.Smooth((camHeight - Tsk.MistTop - 0.3f) / 1.2f);
            floor.localScale = Vector3.one * (radius * 2f);
            float floorGain = Tsk.FloorGain;
            floorMat.SetColor("_TintColor", new Color(floorGain, floorGain, floorGain, shown * aboveFloor));
            floor.gameObject.SetActive(shown * aboveFloor > 0.01f);
            for (int i = 0; i < mist.Length; i++)
            {
                // Each mist layer is 0.05R smaller than the one below it: 1.98R, 1.93R, and so on.
                mist[i].localScale = Vector3.one * (radius * (1.98f - i * 0.05f));
                mist[i].gameObject.SetActive(aboveMist > 0.01f);
            }
            mistMat.SetColor("_TintColor", new Color(0.03f, 0f, 0.008f, shown * Tsk.MistAlpha * Mathf.Lerp(1f, 0.2f, inside) * aboveMist));
            CamRel = camHeight;

            // Eases toward the horizontal direction away from the camera at a rate of 6 per
            // second, independent of frame rate (about 0.095 per frame at 60 fps); skipped when
            // the camera is within 0.2 of the centre horizontally.
            Vector3 away = Centre - camPos;
            away.y = 0f;
            if (away.sqrMagnitude > 0.04f)
            {
                moonBack = Vector3.Slerp(moonBack, away.normalized, 1f - Mathf.Exp(-Time.deltaTime * 6f));
            }
            float moonFade = Tsk.Smooth((age - Tsk.TForm - 0.1f) / 0.28f) * (collapsed ? 1f - Tsk.Smooth((age - collapseAt) / 0.34f) : 1f);
            // moonOut keeps the moon inside a sphere of radius √0.84·R. Example: R 10 and moonUp
            // 6.2 give √(84 − 38.44) ≈ 6.75, then capped at R·MoonBack.
            float moonUp = Mathf.Clamp(topH * 0.8f, R * Tsk.MoonUp, R * 0.62f);
            float moonOut = Mathf.Min(R * Tsk.MoonBack, Mathf.Sqrt(Mathf.Max(0f, R * R * 0.84f - moonUp * moonUp)));
            // The moon starts at 82% of its height and rises to full over 0.5 seconds after TForm.
            Vector3 moonPos = Centre + moonBack * moonOut + Vector3.up * (moonUp * Mathf.Lerp(0.82f, 1f, Tsk.Smooth((age - Tsk.TForm) / 0.5f)));
            moonRoot.position = moonPos;
            if (cam)
            {
                moonRoot.rotation = cam.transform.rotation;
            }
            moonRoot.localScale = Vector3.one * (R * Tsk.MoonSize);
            float moonGain = Tsk.MoonGain;
            moonMat.SetColor("_TintColor", new Color(moonGain, moonGain, moonGain, moonFade));
            // After collapse, each shard flies out along its fixed direction, speeding up, while a
            // squared term pulls it down; it spins about its z axis. These are local positions
            // under the scaled moon root.
            if (collapsed)
            {
                float since = age - collapseAt;
                for (int i = 0; i < shard.Length; i++)
                {
                    Vector2 dir = NightFx.ShardDir[i];
                    float speed = shardSpin[i].y;
                    shard[i].localPosition = new Vector3(dir.x, dir.y, 0f) * (since * 1.9f * speed + since * since * 1.2f) + Vector3.down * (since * since * 1.6f);
                    shard[i].localRotation = Quaternion.Euler(0f, 0f, shardSpin[i].x * since * 210f);
                }
            }

            if (cam)
            {
                for (int i = 0; i < streak.Length; i++)
                {
                    // Sawtooth drift from -0.5 to 0.5 with a 20-second period; the two streaks are
                    // half a cycle apart, move opposite ways and sit above and below the moon,
                    // pulled slightly toward the camera.
                    float drift = Mathf.Repeat(age * 0.05f + i * 0.5f, 1f) - 0.5f;
                    streak[i].rotation = cam.transform.rotation;
                    streak[i].position = moonPos - (moonPos - camPos).normalized * (0.25f + i * 0.1f)
                        + cam.transform.right * (drift * R * 0.5f * (i == 0 ? 1f : -1f))
                        + cam.transform.up * (R * Tsk.MoonSize * (i == 0 ? 0.28f : -0.34f));
                    streak[i].localScale = new Vector3(R * 1.25f, R * 0.3f, 1f);
                }
            }
            streakMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, moonFade * Tsk.StreakAlpha));

            glow.position = moonPos;
            if (cam)
            {
                glow.rotation = cam.transform.rotation;
            }
            glow.localScale = Vector3.one * (R * Tsk.MoonSize * 3.4f);
            glowMat.SetColor("_TintColor", new Color(Tsk.MoonGlow, Tsk.MoonGlow * 0.05f, Tsk.MoonGlow * 0.04f, moonFade));

            moonLight.transform.position = Centre + moonBack * (R * 0.45f) + Vector3.up * (R * 0.55f);
            moonLight.intensity = Tsk.LightIntensity * moonFade;
            moonLight.range = R * Tsk.LightRange;
            fillLight.transform.position = Core + toCaster * (rV + 3.2f) + Vector3.up * 2.4f;
            fillLight.intensity = Tsk.FillLight * moonFade;

            // Eye fades in over 0.1 seconds and out over 0.14 seconds after TNeg. It spins at
            // 420°/s, shrinks until TNeg, and sits between the core and the camera just beyond the
            // victim's radius.
            float eyeFade = Mathf.Clamp01(age / 0.1f) * (1f - Tsk.Smooth((age - Tsk.TNeg) / 0.14f));
            if (eyeFade > 0.01f && cam)
            {
                eye.gameObject.SetActive(true);
                Vector3 toCam = (camPos - Core).normalized;
                eye.position = Core + toCam * (rV + 0.35f) + Vector3.up * (hV * 0.22f);
                eye.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, -age * 420f);
                eye.localScale = Vector3.one * Mathf.Lerp(Mathf.Clamp(rV * 1.7f, 1.3f, 3.2f), Mathf.Clamp(rV * 0.9f, 0.7f, 1.8f), Tsk.Smooth(age / Tsk.TNeg));
                eyeMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, eyeFade));
            }
            else
            {
                eye.gameObject.SetActive(false);
            }

            // The drone starts once, when forming begins.
            if (!droneOn && age >= Tsk.TForm)
            {
                droneOn = true;
                Snd.Sfx("S_TskDrone", SoundSource);
            }

            // Tripling rise makes the cross fully opaque a third of the way up. On collapse it
            // fades over 0.26 seconds and sinks 0.6 further.
            float rise = Tsk.Smooth((age - Tsk.TCross) / (Tsk.TCrossUp - Tsk.TCross));
            float crossFade = collapsed ? 1f - Tsk.Smooth((age - collapseAt) / 0.26f) : Mathf.Clamp01(rise * 3f);
            cross.localPosition = crossHome - Vector3.up * ((1f - rise) * (postH + 0.4f) + (collapsed ? Tsk.Smooth((age - collapseAt) / 0.3f) * 0.6f : 0f));
            crossMat.SetFloat("_Fade", crossFade);
            crossR.enabled = crossFade > 0.02f;

            TickVictim(age, victimGone);

            if (ropes != null)
            {
                // Ropes fade in just before the cross finishes rising and fade out within 0.12
                // seconds of collapse.
                float ropeFade = Tsk.Smooth((age - Tsk.TCrossUp + 0.06f) / 0.12f) * (collapsed ? 1f - Tsk.Smooth((age - collapseAt) / 0.12f) : 1f);
                ropeMat.SetColor("_TintColor", new Color(RopeTint, RopeTint * 0.9f, RopeTint * 0.92f, ropeFade));
                // Body-side ends drop by the lift not yet applied, so ropes track the model as it
                // rises or falls. Ropes 2 and 3 lie on the body at both ends, so both ends drop;
                // only the B end follows the jolt.
                float liftShare = lift > 0f ? liftNow / lift : 1f;
                float width = Mathf.Clamp(0.05f * Mathf.Clamp(hV / 1.8f, 0.8f, 2.5f), 0.04f, 0.12f);
                for (int i = 0; i < ropes.Length; i++)
                {
                    Vector3 sag = Vector3.up * lift * (1f - liftShare);
                    Vector3 from = Centre + ropeA[i] - (i >= 2 ? sag : Vector3.zero);
                    Vector3 to = Centre + ropeB[i] - sag + jolt;
                    NightFx.Stretch(ropes[i], from, to, width, cam);
                    ropes[i].gameObject.SetActive(ropeFade > 0.01f);
                }
            }

            for (int i = 0; i < apps.Count; i++)
            {
                Apparition app = apps[i];
                // Apparitions appear staggered by AppStagger. The first time each one's time comes
                // before collapse, crows converge at its feet, and the first plays the wing sound.
                float appear = Tsk.TApp + i * Tsk.AppStagger;
                if (!formed[i] && age >= appear && !collapsed)
                {
                    formed[i] = true;
                    Crows.Converge(app.Feet, 1.7f * appScale, 5, Tsk.AppForm * 1.1f, 31 + i * 7);
                    if (i == 0)
                    {
                        Snd.Sfx("S_Wing", SoundSource);
                    }
                }
                float presence = Mathf.Clamp01((age - appear) / Tsk.AppForm);
                if (collapsed)
                {
                    // On collapse each apparition fades over 0.15 seconds, starting 0.02·i seconds
                    // after the one before.
                    presence *= 1f - Mathf.Clamp01((age - collapseAt - 0.02f * i) / 0.15f);
                }
                // Each formed apparition bursts into crows and feathers once after collapse, on
                // the same stagger.
                if (collapsed && !burst[i] && formed[i] && age - collapseAt >= 0.02f * i)
                {
                    burst[i] = true;
                    Crows.Burst(app.Feet, 6, -app.Dir * 0.4f, 77 + i * 5);
                    ItachiFx.Feathers(app.Chest, 5, 0.5f, Vector3.zero);
                }
                app.Pose(formed[i] ? ThrustExtent(hits[i], age, collapsed) : 0f, formed[i] ? presence : 0f);

                // Ripples pulse every 1/1.3 seconds with offset phases, growing from 0.7 to 2.2
                // times appScale as they fade. Colour goes through one shared property block, so
                // every ripple keeps using rippleMat.
                if (ripple != null && ripple[i])
                {
                    float wave = Mathf.Repeat(age * 1.3f + i * 0.37f, 1f);
                    ripple[i].position = app.Feet + Vector3.up * 0.04f;
                    ripple[i].localScale = Vector3.one * (appScale * (0.7f + wave * 1.5f));
                    ripple[i].gameObject.SetActive(formed[i] && presence > 0.05f);
                    rippleBlock.SetColor("_TintColor", new Color(0.55f, 0.03f, 0.04f, (1f - wave) * 0.7f * presence));
                    rippleR[i].SetPropertyBlock(rippleBlock);
                }
            }

            if (!collapsed && apps.Count > 0)
            {
                // A loop rather than a single check, so a long frame or a forward Sync jump plays
                // every stab whose time has passed.
                while (nextStab < Tsk.Stabs.Length && age >= Tsk.Stabs[nextStab])
                {
                    Impact(apps[Who(nextStab)], false, cam, true);
                    nextStab++;
                }
                if (!swingDone && age >= Tsk.TFinalStab - Tsk.Thrust - 0.04f)
                {
                    swingDone = true;
                    Snd.Sfx("S_TskSwing", SoundSource);
                }
                // The final stab hits from every apparition with one sound, and skips any stabs
                // still pending.
                if (!finalDone && age >= Tsk.TFinalStab)
                {
                    finalDone = true;
                    nextStab = Tsk.Stabs.Length;
                    for (int i = 0; i < apps.Count; i++)
                    {
                        Impact(apps[i], true, cam, i == 0);
                    }
                }
            }
        }

        /// <summary>
        /// Drives the victim's look flicker, animator freeze, lift and jolt spring, then writes the
        /// model offset.
        /// </summary>
        private void TickVictim(float t, bool gone)
        {
            float flicker;
            float sinceNeg = t - Tsk.TNeg;
            if (!collapsed)
            {
                // Before TNeg: 1 from 0.1 to 0.065 seconds early, 0.8 from 0.035 to 0.012 seconds
                // early, otherwise 0, then 1 from TNeg on.
                flicker = sinceNeg >= 0f ? 1f
                    : sinceNeg > -0.1f && sinceNeg < -0.065f ? 1f
                    : sinceNeg > -0.035f && sinceNeg < -0.012f ? 0.8f
                    : 0f;
            }
            else
            {
                float since = t - collapseAt;
                // After collapse: 1 for 0.05 seconds, off until 0.09, 0.7 until 0.12, then off.
                flicker = since < 0.05f ? 1f : since < 0.09f ? 0f : since < 0.12f ? 0.7f : 0f;
            }

            // The look is applied from 0.11 seconds before TNeg until 0.14 seconds after collapse,
            // and restored once that window ends or the victim is gone.
            bool show = !gone && victim && (collapsed ? t - collapseAt < 0.14f : sinceNeg > -0.11f);
            if (show && !look.Applied)
            {
                look.Apply(victim, vModel);
            }
            if (!show && look.Applied)
            {
                look.Restore();
            }
            // Glow set by Impact decays at 9 per second, so 0.8 fades out in about 0.09 seconds.
            look.Glow = Mathf.Max(0f, look.Glow - Time.deltaTime * 9f);
            if (look.Applied)
            {
                look.Tick(flicker);
            }

            // Non-boss animators freeze from TNeg until collapse or the victim is gone. A stored
            // speed near zero is replaced by 1, so unfreezing always lets the animator move.
            if (vAnim && !Boss)
            {
                bool freeze = !gone && !collapsed && sinceNeg >= 0f;
                if (freeze && !animFrozen)
                {
                    animFrozen = true;
                    animSpeed0 = vAnim.speed > 0.01f ? vAnim.speed : 1f;
                }
                if (freeze)
                {
                    vAnim.speed = 0f;
                }
                else if (animFrozen)
                {
                    animFrozen = false;
                    vAnim.speed = animSpeed0;
                }
            }

            // Lift trails the cross rise by 0.04 seconds and drops over 0.22 seconds after
            // collapse.
            float rise = Tsk.Smooth((t - Tsk.TCross - 0.04f) / (Tsk.TCrossUp - Tsk.TCross));
            float drop = collapsed ? 1f - Tsk.Smooth((t - collapseAt - 0.04f) / 0.22f) : 1f;
            liftNow = lift * rise * drop;

            float dt = Time.deltaTime;
            // Damped spring with stiffness 260 and damping 26, stepped velocity first: a natural
            // frequency of about 16.1 rad/s and a damping ratio near 0.81, so a kick settles with
            // little overshoot.
            joltVel += (-jolt * 260f - joltVel * 26f) * dt;
            jolt += joltVel * dt;

            // The offset stays on while a lift exists, the spring still moves, or an offset was
            // written before.
            offsetOn = vModel && !Boss && !gone && (lift > 0f || jolt.sqrMagnitude > 1e-08f || wrote);
            ApplyModelOffset();
        }

        /// <summary>
        /// If the model moved since the last write, as from animation, that position becomes the
        /// new base; otherwise the old base is reused so offsets never stack. A second call in the
        /// same frame writes the same value.
        /// </summary>
        private void ApplyModelOffset()
        {
            if (!offsetOn || !vModel)
            {
                return;
            }
            Vector3 current = vModel.position;
            if (!wrote || (current - lastWritten).sqrMagnitude > 1e-08f)
            {
                basePos = current;
            }
            lastWritten = basePos + Vector3.up * liftNow + jolt;
            vModel.position = lastWritten;
            wrote = true;
        }

        /// <summary>
        /// Builds the shared system on first use with no automatic emission and no shape, then
        /// emits count particles by hand. Each starts within 0.08 of at and moves at 3.5 to 8 units
        /// per second along a perturbed dir.
        /// </summary>
        private static void Spray(Vector3 at, Vector3 dir, int count)
        {
            if (!spray)
            {
                GameObject host = new GameObject("ItachiNightSpray");
                DontDestroyOnLoad(host);
                spray = host.AddComponent<ParticleSystem>();
                spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = spray.main;
                main.loop = false;
                main.playOnAwake = false;
                // At most 120 particles alive across all impacts; further emits are limited by
                // this cap.
                main.maxParticles = 120;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                main.gravityModifier = 0.9f;
                main.startColor = new Color(1f, 0.93f, 0.93f, 1f);

                ParticleSystem.EmissionModule emission = spray.emission;
                emission.rateOverTime = 0f;

                ParticleSystem.ShapeModule shape = spray.shape;
                shape.enabled = false;

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = spray.colorOverLifetime;
                colorOverLifetime.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(new Color(1f, 0.5f, 0.5f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.9f, 0.6f),
                        new GradientAlphaKey(0f, 1f)
                    });
                colorOverLifetime.color = gradient;

                ParticleSystemRenderer renderer = spray.GetComponent<ParticleSystemRenderer>();
                Material mat = NightFx.Unlit(Fx.Soft, 3005, false, 0);
                mat.SetColor("_TintColor", new Color(0.5f, 0.48f, 0.48f, 1f));
                renderer.sharedMaterial = mat;
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.05f;
                renderer.lengthScale = 1.6f;
            }

            ParticleSystem.EmitParams emit = default(ParticleSystem.EmitParams);
            for (int i = 0; i < count; i++)
            {
                emit.position = at + Random.insideUnitSphere * 0.08f;
                emit.velocity = (dir + Random.insideUnitSphere * 0.45f).normalized * Random.Range(3.5f, 8f);
                spray.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Spawns the pierce line, star, slash and spray for one stab, kicks the jolt spring, sets
        /// the glow and plays a sound. The exit point lies through the body, at most min(1.5rV,
        /// 2.2) past the tip, so rV 1 gives 1.5.
        /// </summary>
        private void Impact(Apparition ap, bool final, Camera cam, bool sound = true)
        {
            Vector3 dir = ap.Dir;
            Vector3 tip = ap.Tip;
            Vector3 entry = tip - dir * 0.32f;
            Vector3 exit = tip + dir * Mathf.Min(rV * 1.5f, 2.2f);

            // The line and star materials are static and created on first use. Collapse can also
            // create starMat, because it may run before any stab, so it is kept if it exists.
            if (!lineMat)
            {
                lineMat = NightFx.Unlit(Fx.Soft, 3002, true, 0);
                lineMat.SetColor("_TintColor", new Color(1f, 0.82f, 0.82f, 1f));
            }
            if (!starMat)
            {
                starMat = NightFx.Unlit(Fx.Soft, 3003, true, 0);
                starMat.SetColor("_TintColor", new Color(1f, 0.95f, 0.95f, 1f));
            }

            PierceLine line = Fx.Quad(null, lineMat, "ItachiPierce").AddComponent<PierceLine>();
            line.a = entry - dir * (final ? 0.9f : 0.6f);
            line.b = exit + dir * (final ? 0.5f : 0.3f);
            line.width = final ? 0.22f : 0.15f;
            line.life = final ? 0.14f : 0.1f;

            ItachiFx.Quad(starMat, entry, final ? 1.5f : 1f, final ? 0.12f : 0.08f, Random.value * 90f, 1.5f, 0f, null, 1.8f);
            // Angle of the stab direction on the screen plane, so the slash quad lines up with the
            // blade as seen.
            float slashAngle = Vector3.SignedAngle(Vector3.right, cam ? cam.transform.InverseTransformDirection(dir) : dir, Vector3.forward);
            ItachiFx.Quad(ItachiFx.Line, entry, final ? 2.6f : 1.8f, 0.12f, slashAngle, 1.3f, 0f, new Vector2(1f, 0.05f), 1.4f).offset = 0f;
            Spray(exit, dir, final ? 12 : 7);

            // Vertical push is cut to 30% before normalising, so stabs shove the model mostly
            // sideways.
            Vector3 push = dir;
            push.y *= 0.3f;
            joltVel += push.normalized * Tsk.Jolt * (final ? 1.3f : 1f);
            look.Glow = final ? 0.8f : 0.5f;

            if (sound)
            {
                // Regular stabs alternate sounds by the parity of nextStab, which is still the
                // index of the stab being played.
                Snd.Sfx(final ? "S_TskStabFinal" : nextStab % 2 == 0 ? "S_TskStab" : "S_TskStab2", SoundSource);
            }
        }

        /// <summary>
        /// Marks the collapse time that every fade-out reads, plays the break sound, has a living
        /// caster speak, and spawns a flash, a ring and a short light. The light is not parented to
        /// the host and fades on its own.
        /// </summary>
        private void Collapse(float t, bool victimGone)
        {
            collapsed = true;
            collapseAt = t;
            Snd.Sfx("S_TskBreak", SoundSource);
            if (caster && caster.healthComponent && caster.healthComponent.alive)
            {
                Lines.Say(caster, "tskend", Lines.TsukuyomiEnd, 1);
            }
            if (!starMat)
            {
                starMat = NightFx.Unlit(Fx.Soft, 3003, true, 0);
                starMat.SetColor("_TintColor", new Color(1f, 0.95f, 0.95f, 1f));
            }
            ItachiFx.Quad(starMat, Core, Mathf.Max(3.5f, rV * 3.2f + 2f), 0.16f, 0f, 1.6f, 0f, null, 1.6f);
            ItachiFx.Quad(ItachiFx.RingMat, Core, R * 0.5f, 0.3f, 0f, 3.6f, 0f, null, 1.5f);

            GameObject breakLight = new GameObject("ItachiNightBreakLight");
            breakLight.transform.position = Core;
            Light light = breakLight.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = R * 1.5f;
            light.intensity = 4.5f;
            light.color = new Color(1f, 0.9f, 0.9f);
            breakLight.AddComponent<LightFade>().life = 0.18f;
        }

        /// <summary>
        /// Each notified stab is matched in order to Stabs, then TFinalStab, then TCollapse. A
        /// local drift between 0.025 and 0.4 seconds shifts t0 by that much: Age 1.10 against 1.00
        /// moves t0 by 0.1, so Age reads 1.00. Events already played stay flagged and do not
        /// repeat.
        /// </summary>
        public void Sync()
        {
            if (collapsed)
            {
                return;
            }
            int tick = ticksSeen++;
            float expected = tick < Tsk.Stabs.Length ? Tsk.Stabs[tick] : tick == Tsk.Stabs.Length ? Tsk.TFinalStab : Tsk.TCollapse;
            float drift = Age - expected;
            if (Mathf.Abs(drift) > 0.025f && Mathf.Abs(drift) < 0.4f)
            {
                t0 += drift;
            }
        }

        /// <summary>
        /// Only damage from this sequence's caster to its victim, carrying the stab or final colour
        /// index, counts as a stab tick.
        /// </summary>
        public static void OnDamageNotified(DamageDealtMessage m)
        {
            if (m == null || !m.victim || !m.attacker)
            {
                return;
            }
            Nightmare nightmare = For(m.victim);
            if (!nightmare || !nightmare.caster || m.attacker != nightmare.caster.gameObject)
            {
                return;
            }
            if (m.damageColorIndex != TsukuyomiServer.StabColor && m.damageColorIndex != TsukuyomiServer.FinalColor)
            {
                return;
            }
            nightmare.Sync();
        }

        /// <summary>
        /// Runs once. It restores the look and animator speed, releases apparitions, destroys
        /// per-instance materials and meshes, and drops this instance's registry entry.
        /// </summary>
        public void Cleanup()
        {
            if (cleaned)
            {
                return;
            }
            cleaned = true;
            Finished++;

            try
            {
                look.Restore();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("ITACHI_TSK restore " + e.Message);
            }

            if (vAnim && animFrozen)
            {
                animFrozen = false;
                vAnim.speed = animSpeed0;
            }
            // The model is put back only if it still sits where the offset was last written; if it
            // has moved since, it stays put.
            if (vModel && wrote)
            {
                if ((vModel.position - lastWritten).sqrMagnitude < 1e-08f)
                {
                    vModel.position = basePos;
                }
            }

            foreach (Apparition app in apps)
            {
                app.Release();
            }
            apps.Clear();

            foreach (Material mat in new Material[] { backNegMat, backTintMat, domeMat, bubbleMat, haloMat, floorMat, moonMat, glowMat, eyeMat, ropeMat, crossMat, mistMat, streakMat, rippleMat, drainMat })
            {
                if (mat)
                {
                    Destroy(mat);
                }
            }
            if (domeMesh)
            {
                Destroy(domeMesh);
            }
            if (cross)
            {
                MeshFilter filter = cross.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh)
                {
                    Destroy(filter.sharedMesh);
                }
            }

            Nightmare registered;
            // The entry is removed only if it still points at this instance, so cleanup of a
            // replaced sequence keeps its successor registered.
            if (victim && active.TryGetValue(victim, out registered) && registered == this)
            {
                active.Remove(victim);
            }

            // Pairs whose victim or component was destroyed are also pruned here.
            List<GameObject> stale = new List<GameObject>();
            foreach (KeyValuePair<GameObject, Nightmare> pair in active)
            {
                if (!pair.Key || !pair.Value)
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (GameObject key in stale)
            {
                active.Remove(key);
            }
        }

        /// <summary>
        /// Destroying the host by any route still cleans up; the flag in Cleanup makes the repeat
        /// call after an explicit Cleanup do nothing.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup();
        }
    }
}
