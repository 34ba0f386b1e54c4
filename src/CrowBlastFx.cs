/*
 * Plays a timed fireball effect around a decoy. After an optional premonition (flaring cards,
 * converging motes, a closing ground ring and a point light), it switches once to a burst of
 * hand-emitted world-space particle passes, stepped column cards, flashes and ground rings.
 * LateUpdate drives both: it calls Premonition with a 0..1 progress u until Age reaches the fuse,
 * then Detonate once, then Burst with the seconds since detonation every frame. Materials and puff
 * textures are shared statics, rebuilt when MatVersion changes. The static AlphaMul must be set
 * before each Grad call whose alphas it should scale. A quiet flag skips all of it for a small
 * puff of crows and smoke.
 */
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // The crow's last act: a small, quick, brief fireball.
    //
    // Timing is the whole point. A premonition warns first: core and shafts
    // flare, motes converge and a ring closes in on the ground before the
    // ball forms and the crows blow off in every direction. Red is reserved
    // for harm, so this keeps to amber, orange and smoke.
    //
    // Quads are camera-facing cards (or cards laid on the ground) tinted
    // through a property block; particle passes are emitted by hand in
    // world space.
    public sealed class CrowBlastFx : FxBase
    {
#pragma warning disable CS0649
        /// <summary>
        /// Peak alphas written into the fire, smoke and dust gradient keys when Detonate builds
        /// them, so a change only shows on the next blast.
        /// </summary>
        public static float FireAlpha = 0.6f, SmokeAlpha = 0.7f, DustAlpha = 0.5f;
        /// <summary>
        /// Camera shake amplitude and duration; an amplitude of zero or less skips the shake
        /// emitter entirely.
        /// </summary>
        public static float Shake = 0.95f, ShakeTime = 0.32f;
        /// <summary>
        /// Light intensity at detonation; Burst lowers it along (1 - b/0.95)², so at b = 0.475 it
        /// is a quarter of this.
        /// </summary>
        public static float LightPeak = 16f;
        public static float FlashAlpha = 1f;
        /// <summary>
        /// Written to _InvFade by Prep on soft materials when UseSoft is set; it only reaches
        /// materials built after the change, which usually needs a MatVersion bump.
        /// </summary>
        public static float Soft = 0.35f;

        /// <summary>
        /// Multiplier on every smoke and wisp lifetime, applied at emission.
        /// </summary>
        public static float SmokeLife = 0.9f;
        public static float FireSize = 1f, SmokeSize = 0.9f;
        /// <summary>
        /// Number of stepped cards in the standing column; their alpha is ColumnSegAlpha times the
        /// fade terms in Burst.
        /// </summary>
        public static int ColumnSegs = 7;
        public static float ColumnSegAlpha = 0.5f;
        /// <summary>
        /// Range of |dot(view, card normal)| over which ground cards fade in: below 0.12 they are
        /// invisible, above 0.4 fully shown.
        /// </summary>
        public static float GrazeFrom = 0.12f, GrazeTo = 0.4f;

        /// <summary>
        /// Base particle counts per pass; the fire, inner, crown and pillar counts go through
        /// ViewCount, so a near camera emits far fewer.
        /// </summary>
        public static int FireCount = 32, InnerCount = 10, CrownCount = 26, SmokeCount = 24;
        public static int DustCount = 30, EmberCount = 44, CrowCount = 20, ChunkCount = 22, JetCount = 36;
        public static int RayCount = 7;
        /// <summary>
        /// Lower ends of the lerps against nearView: fire alpha, smoke alpha and particle counts
        /// drop to these fractions when the camera is inside the blast.
        /// </summary>
        public static float NearFire = 0.12f, NearSmoke = 0.15f, NearCount = 0.15f;
        /// <summary>
        /// Column target height and width in metres at k = 1, the rise time to full height and the
        /// time over which it fades, both in seconds of burst.
        /// </summary>
        public static float ColumnH = 34f, ColumnW = 7.5f, ColumnRise = 0.13f, ColumnLife = 0.85f;
        /// <summary>
        /// Added upward to each outer fire direction before normalising; at 2.2 the ball is pushed
        /// up by 1.1 times a unit vector.
        /// </summary>
        public static float UpBias = 2.2f;

        public static float CloseFade = 0.5f;
        /// <summary>
        /// UseSoft gates the soft-particle setup in Prep, UseClose the close-fade setup; both only
        /// act on materials that expose the matching properties.
        /// </summary>
        public static bool UseSoft = true, UseClose = false;
        /// <summary>
        /// Puff count for the narrow upward pillar of the main ball, scaled by ViewCount.
        /// </summary>
        public static int PillarCount = 28;
        /// <summary>
        /// When set, Grad converts colour keys from linear to gamma space; alpha is left as
        /// authored.
        /// </summary>
        public static bool GammaKeys = true;
#pragma warning restore CS0649

        /// <summary>
        /// Shared by every instance: Grad reads it while building each gradient, so Detonate sets
        /// it to the fire, smoke or unit multiplier before each group of passes.
        /// </summary>
        static float AlphaMul = 1f;

        /// <summary>
        /// Effect prefab created by Build; everything else in this class runs per spawned instance.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Counts every instance that reached Begin, quiet ones included.
        /// </summary>
        public static int Played;
        /// <summary>
        /// Centre of the most recent detonation, written just before the quiet/loud split.
        /// </summary>
        public static Vector3 LastCentre;

        // Shared materials, built lazily and dropped whenever MatVersion
        // changes so the next use picks up the current settings.
        static Material fireMat, hotMat, smokeMat, emberMat, ringMat, lineMat, scorchMat, softAdd;
        /// <summary>
        /// Bump this to force CheckMats to drop every cached material at the next Begin.
        /// </summary>
        public static int MatVersion;
        /// <summary>
        /// The MatVersion the current cached materials were built for.
        /// </summary>
        static int matBuilt;
        static Material clodMat, ballMat, dustMat, chunkMat;
        static Material ringOverMat;

        /// <summary>
        /// The decoy resolved from the effect data; may be null, in which case centre stays at the
        /// data origin.
        /// </summary>
        CrowDecoy decoy;
        /// <summary>
        /// fuse is the Age at which the burst starts, R the blast radius (at least 1) and k = R/14,
        /// the scale factor for most sizes and speeds.
        /// </summary>
        float fuse, R, k;
        /// <summary>
        /// Length of the premonition window, ending exactly at the fuse; zero when the fuse is
        /// zero.
        /// </summary>
        float prem;
        /// <summary>
        /// detonated switches LateUpdate from the fuse phase to Burst; premStarted makes the
        /// premonition objects get built only once.
        /// </summary>
        bool quiet, detonated, premStarted;
        /// <summary>
        /// Low 16 bits of genericUInt plus 17; seeds rng and, with offsets, the crow bursts.
        /// </summary>
        int seed;
        System.Random rng;
        Vector3 centre, ground;
        /// <summary>
        /// Defaults to world up until FindGround runs; flat cards copy their rotation from it at
        /// creation, so it must be set before they are made.
        /// </summary>
        Vector3 groundN = Vector3.up;
        /// <summary>
        /// Camera distance from the blast edge in units of R, clamped to 0..1; 1 until Detonate
        /// measures it, so the premonition never scales by it.
        /// </summary>
        float nearView = 1f;

        // ---- premonition ----
        Card core, ringIn, crossA, crossB, crossCore;
        /// <summary>
        /// Three shafts whose base roll angles are 0, 120 and 240 degrees, all turning together
        /// about world up.
        /// </summary>
        Card[] shafts;
        float[] shaftRoll;
        ParticleSystem motes, clods;
        /// <summary>
        /// Fractional mote count carried between frames so the emit rate holds at low frame times.
        /// </summary>
        float moteAcc;
        Card[] colSegs;             // the standing column, drawn as stepped cards
        Light light;
        MaterialPropertyBlock mpb;

        // ---- burst ----
        Card column, topRing;
        Card flashWhite, flashWarm, ring1, ring2, shell, scorch;
        ParticleSystem fire, ball, hot, smoke, wisp, dust, ember;
        /// <summary>
        /// Stage counter for the delayed smoke waves and re-ignitions in Burst, 0 to 4.
        /// </summary>
        int wave;
        /// <summary>
        /// Age at detonation; Burst receives Age minus this.
        /// </summary>
        float detAt;

        /// <summary>
        /// One quad kept by SetCard: a camera-facing billboard, or laid on the ground when flat,
        /// tinted through the shared property block.
        /// </summary>
        sealed class Card
        {
            public Transform t;
            public Renderer r;
            public Color tint;
            /// <summary>
            /// When set, SetCard uses flatRot instead of billboarding and fades the card when seen
            /// edge-on.
            /// </summary>
            public bool flat;
            public Quaternion flatRot;
        }

        /// <summary>
        /// Registers the effect prefab; every spawned copy carries a CrowBlastFx component.
        /// </summary>
        public static void Build()
        {
            Prefab = Fx.MakeEffect("ItachiCrowBlast", g => g.AddComponent<CrowBlastFx>());
        }

        /// <summary>
        /// Applies the render queue and vertex colour/alpha switches to a fresh material, then
        /// optionally enables soft-particle depth fading and close-camera fading when the shader
        /// has those properties. Queues here run from 2990 for the scorch to 3004 for rings and
        /// embers, which sets their draw order among the passes.
        /// </summary>
        static Material Prep(Material m, int queue, bool soft)
        {
            m.renderQueue = queue;
            // Mark the per-vertex fields as enabled even if the installed
            // shader has static keywords. Stock shaders ignore this.
            m.EnableKeyword("VERTEXCOLOR");
            m.EnableKeyword("VERTEXALPHA");
            if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f);
            if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", 1f);
            // Soft fading needs both the caller's soft flag and the global UseSoft; line and
            // scorch materials pass false and never fade against depth.
            if (soft && UseSoft && m.HasProperty("_InvFade"))
            {
                m.SetFloat("_InvFade", Soft);
                m.EnableKeyword("SOFTPARTICLES_ON");
            }
            if (soft && UseClose && m.HasProperty("_FadeCloseOn"))
            {
                m.EnableKeyword("FADECLOSE");
                m.SetFloat("_FadeCloseOn", 1f);
                m.SetFloat("_FadeCloseDistance", CloseFade);
            }
            return m;
        }

        /// <summary>
        /// Runs once per Begin. When MatVersion differs from the version last built, every cached
        /// material reference is nulled, so each getter below builds a new one on its next use with
        /// the current Prep settings.
        /// </summary>
        static void CheckMats()
        {
            if (matBuilt == MatVersion) return;
            matBuilt = MatVersion;
            ringOverMat = chunkMat = dustMat = ballMat = clodMat = null;
            softAdd = scorchMat = lineMat = ringMat = emberMat = smokeMat = hotMat = fireMat = null;
        }

        /// <summary>
        /// Each getter returns the cached material while it is alive (Unity's bool test also fails
        /// for destroyed objects) and otherwise builds it through Prep. The integer handed to Puff
        /// only seeds its random lobe layout, so each material gets a different cloud shape.
        /// </summary>
        static Material FireMat => fireMat
            ? fireMat
            : fireMat = Prep(Fx.Additive(Puff(53, true)), 3002, true);
        static Material HotMat => hotMat
            ? hotMat
            : hotMat = Prep(Fx.Additive(Fx.Soft), 3003, true);
        static Material BallMat => ballMat
            ? ballMat
            : ballMat = Prep(Fx.AlphaTex(Puff(11, true)), 3001, true);
        static Material SmokeMat => smokeMat
            ? smokeMat
            : smokeMat = Prep(Fx.AlphaTex(Puff(29, false)), 3000, true);
        static Material DustMat => dustMat
            ? dustMat
            : dustMat = Prep(Fx.AlphaTex(Puff(47, false)), 2998, true);
        static Material EmberMat => emberMat
            ? emberMat
            : emberMat = Prep(Fx.Additive(Fx.Soft), 3004, true);
        static Material RingMat => ringMat
            ? ringMat
            : ringMat = Prep(Fx.Additive(Fx.Ring), 3004, true);
        static Material LineMat => lineMat
            ? lineMat
            : lineMat = Prep(new Material(ItachiFx.Line), 3004, false);
        static Material SoftAdd => softAdd
            ? softAdd
            : softAdd = Prep(Fx.Additive(Fx.Soft), 3004, true);
        static Material ClodMat => clodMat
            ? clodMat
            : clodMat = Prep(Fx.AlphaTex(Puff(71, false)), 2999, true);
        /// <summary>
        /// Alpha-blended dark decal on the lowest queue of the set, without soft fading.
        /// </summary>
        static Material ScorchMat => scorchMat
            ? scorchMat
            : scorchMat = Prep(Fx.AlphaTex(Fx.Soft), 2990, false);
        // Rings drawn regardless of depth.
        static Material RingOverMat
        {
            get
            {
                if (!ringOverMat)
                {
                    ringOverMat = Prep(Fx.Additive(Fx.Ring), 3004, false);
                    ringOverMat.SetInt("_ZTest", 8);   // Always
                }
                return ringOverMat;
            }
        }
        // Debris material: a darkened copy of the ember rock with its
        // emission switched off, so it follows the scene without glowing.
        static Material ChunkMat
        {
            get
            {
                if (!chunkMat)
                {
                    // Copy, so the tint and emission changes below do not touch the shared ember
                    // rock material.
                    chunkMat = new Material(Fx.EmberRockMat);
                    chunkMat.color = new Color(0.17f, 0.145f, 0.13f);
                    if (chunkMat.HasProperty("_EmColor"))
                    {
                        chunkMat.SetColor("_EmColor", Color.black);
                        chunkMat.SetFloat("_EmPower", 0f);
                    }
                }
                return chunkMat;
            }
        }

        /// <summary>Cloud sprite: grey shading in rgb with alpha carrying the
        /// shape, so one material can colour it anywhere.</summary>
        static Texture2D Puff(int seed, bool fire)
        {
            // Built with mipmaps; each call makes a new 128×128 texture, and the material getters
            // cache the result.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            var px = new Color[128 * 128];
            var r = new System.Random(seed);

            // Cumulus-like blobs: one large lobe in the centre and smaller
            // lobes scattered around it, kept inside the texture.
            const int N = 10;
            // Ten circular lobes in UV space: lobe 0 is the fixed centre, the rest are placed by
            // the seeded generator.
            float[] cx = new float[N], cy = new float[N], rad = new float[N];
            cx[0] = cy[0] = 0.5f;
            rad[0] = 0.33f;
            // Each lobe's angle steps by about 2.4 radians plus up to 0.8 of jitter, spreading
            // lobes round the centre. Its distance is capped at 0.47 minus its radius, so with a
            // radius of 0.2 the centre sits at most 0.27 out and the lobe ends by 0.97 in UV.
            for (int i = 1; i < N; i++)
            {
                rad[i] = 0.12f + (float)r.NextDouble() * 0.11f;
                float a = i * 2.39996f + (float)r.NextDouble() * 0.8f;
                float d = Mathf.Min(0.47f - rad[i], 0.17f + (float)r.NextDouble() * 0.16f);
                cx[i] = 0.5f + Mathf.Cos(a) * d;
                cy[i] = 0.5f + Mathf.Sin(a) * d;
            }

            // Coverage: the strongest lobe at each texel.
            float[] m = new float[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Texel centres in 0..1 UV; best keeps the strongest lobe value at this texel.
                    float u = (x + 0.5f) / 128f, v = (y + 0.5f) / 128f, best = 0f;
                    for (int i = 0; i < N; i++)
                    {
                        float dx = u - cx[i], dy = v - cy[i];
                        // t is squared distance over squared radius; inside the lobe (t < 1)
                        // coverage is sqrt(1 - t), a dome that is 1 at the lobe centre.
                        float t = (dx * dx + dy * dy) / (rad[i] * rad[i]);
                        // Side lobes are capped at 0.86 so the central lobe stays the peak; at t =
                        // 0.75 a side lobe gives 0.5 × 0.86 = 0.43.
                        if (t < 1f) best = Mathf.Max(best, Mathf.Sqrt(1f - t) * (i == 0 ? 1f : 0.86f));
                    }
                    m[y * 128 + x] = best;
                }
            }
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float mask = m[y * 128 + x];
                    // Fire gets a slightly harder edge than smoke.
                    float a = Mathf.SmoothStep(0f, fire ? 0.5f : 0.42f, mask);
                    // Surface slope against a light from one corner.
                    float gx = m[y * 128 + Mathf.Min(127, x + 1)] - m[y * 128 + Mathf.Max(0, x - 1)];
                    // Central differences of coverage, clamped at the texture edges so indices
                    // never leave the array.
                    float gy = m[Mathf.Min(127, y + 1) * 128 + x] - m[Mathf.Max(0, y - 1) * 128 + x];
                    // Slopes facing the light brighten and the others darken around a base of
                    // 0.62; a combined slope of 0.1 raises shade to 0.88.
                    float shade = Mathf.Clamp01(0.62f + (-gx + gy) * 2.6f);
                    // Fire brightens toward the dense middle (0.62 at mask 0 up to 1 at mask 1)
                    // with only a light shading term; smoke takes all its value from shading, 0.5
                    // to 1.
                    float b = fire ? Mathf.Lerp(0.62f, 1f, mask * mask) * Mathf.Lerp(0.85f, 1f, shade)
                                   : Mathf.Lerp(0.5f, 1f, shade);
                    px[y * 128 + x] = new Color(b, b, b, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(true);          // mips: distant puffs keep value, not noise
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        // ------------------------------------------------------------------

        protected override void Begin()
        {
            // Negative fuse values are treated as zero; the fuse is compared directly against Age.
            fuse = Mathf.Max(0f, data.genericFloat);
            // Radius floor of 1; R = 28 gives k = 2, doubling most sizes and speeds.
            R = Mathf.Max(1f, data.scale);
            k = R / 14f;                      // 1 at the standard 14 m blast
            // Bit 16 of genericUInt selects the quiet variant, and the low 16 bits feed the seed,
            // so one value carries both.
            quiet = (data.genericUInt & 0x10000u) != 0u;
            seed = ((int)data.genericUInt & 0xFFFF) + 17;
            rng = new System.Random(seed);
            // Lifetime of the effect: one second past the fuse for quiet, 5.6 seconds for the full
            // burst so the smoke can finish.
            life = fuse + (quiet ? 1f : 5.6f);
            // A fuse shorter than Crow.Premonition shortens the warning to the whole fuse; a zero
            // fuse leaves none.
            prem = Mathf.Min(fuse, Crow.Premonition);
            centre = data.origin;
            mpb = new MaterialPropertyBlock();
            var netObject = data.ResolveNetworkedObjectReference();
            // The decoy is optional; MarkArmed is only called when one is found.
            decoy = netObject ? netObject.GetComponent<CrowDecoy>() : null;
            if (decoy) decoy.MarkArmed();
            Played++;
            // Must run before any material getter so a pending MatVersion change takes effect for
            // this blast.
            CheckMats();
        }

        /// <summary>
        /// Uniform float in [a, b) from the seeded generator; Hemi and the Random.* calls instead
        /// use Unity's global random state.
        /// </summary>
        float Rnd(float a, float b) => a + (b - a) * (float)rng.NextDouble();

        /// <summary>Direction on the sphere above minY, normally-up biased only by sampling.</summary>
        Vector3 Hemi(float minY)
        {
            // Rejection sampling with up to eight tries; when all fail it returns straight up,
            // which only happens often for a high minY.
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Random.onUnitSphere;
                if (d.y >= minY) return d;
            }
            return Vector3.up;
        }

        /// <summary>flat lays the card on the ground plane (see flatRot).</summary>
        Card MakeCard(Material m, Color tint, bool flat = false)
        {
            // Cards are parented to this effect and start inactive; SetCard switches them on once
            // they are given a visible alpha.
            var go = Fx.Quad(transform, m, "CrowBlastQuad");
            var q = new Card
            {
                t = go.transform, r = go.GetComponent<Renderer>(),
                tint = tint, flat = flat
            };
            // Laid flat against the ground, facing up.
            if (flat)
                q.flatRot = Quaternion.LookRotation(
                    -groundN, Mathf.Abs(groundN.y) > 0.9f ? Vector3.forward : Vector3.up);
            // Hidden until the first SetCard with alpha above the threshold.
            go.SetActive(false);
            return q;
        }

        /// <summary>
        /// Places and tints one card for this frame. Alpha at or below 0.003 or a non-positive size
        /// hides it instead; a null or destroyed card is ignored, which lets Burst call it on cards
        /// that were never made.
        /// </summary>
        void SetCard(Card q, Vector3 pos, float size, float alpha, float roll = 0f, float stretchY = 1f)
        {
            if (q == null || !q.t) return;
            if (alpha <= 0.003f || size <= 0f)
            {
                // Only toggle on/off: SetActive every frame on twenty quads shows
                // in profiles for no visual gain.
                if (q.t.gameObject.activeSelf) q.t.gameObject.SetActive(false);
                return;
            }
            // Only toggled when the state actually changes.
            if (!q.t.gameObject.activeSelf) q.t.gameObject.SetActive(true);
            // Without a camera, billboards fall back to the identity rotation and flat cards skip
            // the edge-on fade.
            var cam = Fx.Cam();
            q.t.position = pos;
            // Flat cards take their ground frame, not the billboard.
            q.t.rotation = q.flat ? q.flatRot
                : (cam ? cam.transform.rotation * Quaternion.Euler(0f, 0f, roll) : Quaternion.identity);
            // Ground cards fade out as they are seen edge-on.
            if (q.flat && cam)
            {
                // |cos| of the angle between the view ray and the card's forward; at 0.26, halfway
                // through 0.12..0.4, the fade factor is smoothstep(0.5) = 0.5.
                float view = Mathf.Abs(Vector3.Dot(
                    (cam.transform.position - pos).normalized, q.flatRot * Vector3.forward));
                alpha *= Mathf.SmoothStep(0f, 1f, (view - GrazeFrom) / (GrazeTo - GrazeFrom));
            }
            // stretchY lengthens the card vertically only, used by the column segments and the
            // white flash.
            q.t.localScale = new Vector3(size, size * stretchY, 1f);
            Color c = q.tint;
            c.a *= alpha;
            // One property block serves every card of this instance, so it is cleared and refilled
            // for each call before being pushed to that renderer.
            mpb.Clear();
            mpb.SetColor("_TintColor", c);
            q.r.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Destroys the card's object; a null or already destroyed card is skipped.
        /// </summary>
        void Kill(Card q)
        {
            if (q != null && q.t) Object.Destroy(q.t.gameObject);
        }

        // Follows the decoy until the fuse runs out, then drives the burst.
        void LateUpdate()
        {
            // Age comes from FxBase and is what fuse and detAt are measured against.
            float a = Age;
            if (!detonated)
            {
                // Until detonation the centre follows the decoy body's core, so the warning moves
                // with it.
                if (decoy && decoy.body) centre = decoy.body.corePosition;
                // Quiet blasts ignore the fuse and go off on the first frame.
                if (quiet)
                {
                    Detonate();
                    return;
                }
                // The premonition covers the last prem seconds before the fuse: with fuse 3 and
                // prem 1 it starts at Age 2, and at Age 2.5 u is 0.5.
                float preStart = fuse - prem;
                // Windows of 0.01 s or less are skipped so the division is never close to zero.
                if (a >= preStart && prem > 0.01f) Premonition(Mathf.Clamp01((a - preStart) / prem));
                // Premonition runs first on the same frame, so u = 1 is drawn before Detonate
                // removes its cards.
                if (a >= fuse) Detonate();
            }
            else Burst(a - detAt);
        }

        // ---- the warning the player can see coming ---------------------
        void Premonition(float u)
        {
            // First call builds the warning's cards, motes and light, finds the ground, and fires
            // a small crow and feather puff with the fuse sound.
            if (!premStarted)
            {
                premStarted = true;
                // Must run before the flat ringIn card is made, because MakeCard reads groundN for
                // its rotation.
                FindGround();
                core = MakeCard(SoftAdd, new Color(1f, 0.78f, 0.42f, 1f));
                ringIn = MakeCard(RingOverMat, new Color(1f, 0.7f, 0.4f, 1f), flat: true);
                const int N = 3;
                shafts = new Card[N];
                shaftRoll = new float[N];
                for (int i = 0; i < N; i++)
                {
                    shafts[i] = MakeCard(SoftAdd, new Color(1f, 0.8f, 0.5f, 1f));
                    // Three shafts spaced 120 degrees apart; their orbit angle adds 90 degrees per
                    // second.
                    shaftRoll[i] = i * 120f;
                }
                crossCore = MakeCard(SoftAdd, Color.white);
                // Motes that converge on the core.
                motes = PS("motes", EmberMat, 160, 0f, 0f,
                    new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.6f)),
                    Grad(0f, new Color(1f, 0.85f, 0.55f, 0f), 0.25f, new Color(1f, 0.82f, 0.5f, 0.9f),
                         1f, new Color(1f, 0.95f, 0.8f, 1f)));
                // Starts dark; intensity and range are driven every frame below.
                var lg = new GameObject("CrowBlastLight");
                lg.transform.SetParent(transform, false);
                light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = new Color(1f, 0.62f, 0.3f);
                light.intensity = 0f;
                light.range = 8f;
                // Four crows leave from just below the centre as the warning begins.
                Crows.Burst(centre - Vector3.up * 0.9f, 4, Vector3.up * 1.2f, seed + 31);
                ItachiFx.Feathers(centre, 6, 0.4f, Vector3.up * 1.2f);
                Snd.Sfx("CloneFuse", gameObject);
            }

            // The decoy visibly shudders.
            if (decoy) decoy.Destabilize(u);

            // Product of two fast sines, folded to 0..1, gives an irregular flicker shared by the
            // core and the light.
            float flick = Mathf.Abs(Mathf.Sin(Time.time * 53f) * Mathf.Sin(Time.time * 19f + 0.7f));
            // Core grows from 0.5 to 3.1 in size with u², times a 0.85..1.15 flicker, while alpha
            // rises from 0.45 to 1.
            SetCard(core, centre, (0.5f + 2.6f * u * u) * (0.85f + 0.3f * flick), 0.45f + 0.55f * u);
            for (int i = 0; i < shafts.Length; i++)
            {
                // Each shaft flickers at its own rate: 21, 27 and 33 radians per second.
                float f2 = Mathf.Abs(Mathf.Sin(Time.time * (21f + i * 6f) + i * 1.9f));
                // Shafts orbit the centre on a radius of 0.25(1 - u), collapsing onto it by u = 1,
                // and grow while their alpha rises from zero with u.
                SetCard(shafts[i],
                    centre + Quaternion.AngleAxis(shaftRoll[i] + Time.time * 90f, Vector3.up) * Vector3.right
                        * (0.25f * (1f - u)),
                    (1.4f + 3.2f * u) * (0.8f + 0.3f * f2), u * (0.25f + 0.3f * f2));
            }

            if (motes)
            {
                // Emission rate rises from 40 to 160 motes per second over the warning.
                moteAcc += Time.deltaTime * Mathf.Lerp(40f, 160f, u);
                // Whole motes are emitted now and the remainder is kept for the next frame.
                int emit = (int)moteAcc; moteAcc -= emit;
                for (int i = 0; i < emit; i++)
                {
                    Vector3 d = Random.onUnitSphere;
                    // Start points are folded into the upper half, flattened to 80% height, so
                    // motes never come from below.
                    d.y = Mathf.Abs(d.y) * 0.8f;
                    // Start distance 2.5..5.5 m, pulled in to 70% by the end of the warning.
                    float from = Rnd(2.5f, 5.5f) * Mathf.Lerp(1f, 0.7f, u);
                    float life = Rnd(0.22f, 0.38f);
                    // Speed is chosen so a mote covers 92% of its distance in its lifetime and
                    // dies just short of the core: from 4 m over 0.3 s it moves at about 12.3 m/s
                    // and travels about 3.7 m.
                    One(motes, centre + d * from, -d * (from / life) * 0.92f,
                        Rnd(0.12f, 0.26f), life, Color.white, 0f);
                }
            }

            // The alpha peaks near u = 0.43 and reaches zero at u = 1/1.15 ≈ 0.87, just after
            // the swell starts at u = 0.82.
            SetCard(ringIn, ground + groundN * 0.12f,
                Mathf.Lerp(10f * k, 1.4f, Mathf.Pow(u, 0.7f)),
                0.75f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, u * 1.15f)), 0f, 1f);

            // Light intensity rises with u² to about 7 and the range widens from 6 to 15 metres.
            if (light)
            {
                light.transform.position = centre;
                light.intensity = 7f * u * u * (0.8f + 0.4f * flick);
                light.range = 6f + 9f * u;
            }

            // Last 18%: the core swells just before the burst.
            float swell = Mathf.Clamp01((u - 0.82f) / 0.18f);
            // From u = 0.82 the cross core grows and brightens: at u = 0.91 it is at size 2.9 with
            // alpha 0.5.
            if (swell > 0f) SetCard(crossCore, centre, 1.2f + 3.4f * swell, swell);
        }

        /// <summary>
        /// Casts 5 m down from 0.3 m above the centre against world geometry; a hit gives the
        /// ground point and normal, a miss puts the ground 0.95 m below the centre with a world-up
        /// normal.
        /// </summary>
        void FindGround()
        {
            if (Physics.Raycast(centre + Vector3.up * 0.3f, Vector3.down, out var hit, 5f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point;
                groundN = hit.normal;
            }
            else
            {
                ground = centre - Vector3.up * 0.95f;
                groundN = Vector3.up;
            }
        }

        /// <summary>
        /// Takes alternating time and Color arguments, so Grad(0f, a, 1f, b) gives two keys; a
        /// trailing odd argument is ignored, and a non-float time or non-Color value throws on the
        /// cast.
        /// </summary>
        static Gradient Grad(params object[] keys)
        {
            int n = keys.Length / 2;
            var ck = new GradientColorKey[n];
            var ak = new GradientAlphaKey[n];
            for (int i = 0; i < n; i++)
            {
                float time = (float)keys[i * 2];
                Color col = (Color)keys[i * 2 + 1];
                // Only rgb are converted; alpha then takes the current AlphaMul.
                if (GammaKeys)
                    col = new Color(Mathf.LinearToGammaSpace(col.r),
                        Mathf.LinearToGammaSpace(col.g), Mathf.LinearToGammaSpace(col.b), col.a);
                ck[i] = new GradientColorKey(col, time);
                // Each pass fades its own gradient through AlphaMul.
                ak[i] = new GradientAlphaKey(col.a * AlphaMul, time);
            }
            var g = new Gradient();
            g.SetKeys(ck, ak);
            return g;
        }

        /// <summary>
        /// Builds a particle system that emits nothing by itself: emission and shape are off and
        /// start speed is zero, so every particle comes from One with its own position, velocity,
        /// size and lifetime.
        /// </summary>
        ParticleSystem PS(string name, Material mat, int max, float gravity, float drag,
            AnimationCurve size, Gradient col, bool sheet = false, bool stretch = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = centre;
            var p = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so nothing plays before the hand-emitted particles arrive.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            // World space: puffs stay where they were emitted while the
            // source moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            main.duration = 5f;
            // With emission and shape disabled, the duration and loop settings only bound the
            // system's own clock.
            var emission = p.emission; emission.enabled = false;
            var shape = p.shape; shape.enabled = false;
            // A drag of zero leaves the velocity limit module off, so those particles coast under
            // gravity alone.
            if (drag > 0f)
            {
                // Drag only: the speed limit is set far out of reach.
                var lim = p.limitVelocityOverLifetime;
                lim.enabled = true;
                lim.limit = 9999f;
                lim.dampen = 0f;
                lim.drag = drag;
                lim.multiplyDragByParticleSize = false;
                lim.multiplyDragByParticleVelocity = false;
            }
            // The curve multiplies each particle's start size over its lifetime; a key of 1.75
            // makes it grow to 1.75 times its emitted size.
            var sz = p.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            var cl = p.colorOverLifetime; cl.enabled = true; cl.color = col;
            // When requested, a 4×2 sheet plays once over each particle's life, starting at a
            // random frame in the first 45% of the sheet.
            if (sheet)
            {
                var ts = p.textureSheetAnimation;
                ts.enabled = true;
                ts.numTilesX = 4; ts.numTilesY = 2;
                ts.animation = ParticleSystemAnimationType.WholeSheet;
                ts.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                // Two constants give a random start between them per particle.
                ts.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.45f);
                ts.cycleCount = 1;
            }
            var pr = p.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.Distance;   // honest order when the puffs overlap
            if (stretch)
            {
                // Debris reads as flung chunks when the billboard stretches
                // along its own velocity.
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.velocityScale = 0.03f;
                pr.lengthScale = 1.4f;
                pr.cameraVelocityScale = 0f;
            }
            return p;
        }

        /// <summary>
        /// Emits one particle with a random rotation and an angular speed within ±spin degrees per
        /// second; spin 0 gives no spin.
        /// </summary>
        void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float lifetime, Color col, float spin = 40f)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = lifetime,
                startColor = col, rotation = Rnd(0f, 360f), angularVelocity = Rnd(-spin, spin)
            };
            ps.Emit(ep, 1);
        }

        /// <summary>
        /// Runs once, from LateUpdate. It removes the premonition cards, then either plays the
        /// quiet puff or builds every burst pass, emits the initial particles, sets the light and
        /// shake, and draws the first burst frame.
        /// </summary>
        void Detonate()
        {
            detonated = true;
            // Burst is timed from here.
            detAt = Age;
            // Without a premonition the ground is still unknown, and the flat cards below need
            // groundN.
            if (!premStarted) FindGround();

            if (decoy) decoy.Vanish();

            // crossA and crossB pass through Kill's null check like any other card.
            Kill(core); Kill(ringIn); Kill(crossA); Kill(crossB); Kill(crossCore);
            if (shafts != null) foreach (var q in shafts) Kill(q);
            LastCentre = centre;

            // The quiet branch leaves wave at 0 and Burst returns at once, so nothing else
            // animates afterwards.
            if (quiet)
            {
                // Stillness is the reward, so the only sound and the only
                // movement is the crows finding another tree, and a breath of
                // smoke where the hunter stood.
                Crows.Burst(centre - Vector3.up * 0.9f, 12, Vector3.up * 0.5f, seed);
                ItachiFx.Feathers(centre, 14, 0.5f, Vector3.up * 0.5f);
                ItachiFx.Quad(ItachiFx.SmokeMat, centre, 1.8f, 0.5f, seed % 360, 2f, 30f, null, 1.2f);
                Snd.Sfx("Wing", gameObject);
                return;
            }

            var cam = Fx.Cam();
            // Distance from the blast's near half-radius in units of R: with R = 14 a camera 14 m
            // away gives 0.5 and one 21 m or more away gives 1; no camera counts as far.
            float d = cam ? ((cam.transform.position - centre).magnitude - R * 0.5f) / R : 1f;
            nearView = Mathf.Clamp01(d);
            // At nearView 0 fire alpha is 0.12 and smoke alpha 0.15 of normal.
            float alphaMul = Mathf.Lerp(NearFire, 1f, nearView);
            float smokeMul = Mathf.Lerp(NearSmoke, 1f, nearView);
            // Picked up by every Grad call until smokeMul replaces it before the smoke passes.
            AlphaMul = alphaMul;

            // ---- main ball ----
            // Colours are authored in linear space; Grad converts them when
            // GammaKeys is set.
            var ballGrad = Grad(
                0f, new Color(1f, 0.98f, 0.84f, 1f),
                0.12f, new Color(1f, 0.88f, 0.4f, 1f),
                0.30f, new Color(1f, 0.6f, 0.13f, 0.98f),
                0.47f, new Color(0.95f, 0.38f, 0.06f, 0.95f),
                0.63f, new Color(0.48f, 0.2f, 0.08f, 0.9f),
                0.8f, new Color(0.13f, 0.1f, 0.085f, 0.82f),     // dark crown up top
                1f, new Color(0.07f, 0.065f, 0.06f, 0f));
            // The ball pass takes four bursts of puffs on one system with 160 slots; the four
            // default counts add up to 96.
            ball = PS("ball", BallMat, 160, -0.1f, 2.9f,
                new AnimationCurve(new Keyframe(0f, 0.42f), new Keyframe(0.16f, 1f), new Keyframe(1f, 1.75f)), ballGrad);
            // Outer fire, pushed upward by UpBias. With nearView 0, ViewCount(32) is round(32 ×
            // 0.15) = 5 puffs instead of 32.
            for (int i = 0; i < ViewCount(FireCount); i++)
            {
                // Hemi(-0.05) plus an upward push of 1.1, normalised, aims every puff well above
                // the horizon.
                Vector3 d2 = (Hemi(-0.05f) + Vector3.up * UpBias * 0.5f).normalized;
                One(ball, centre + d2 * Rnd(0.4f, 2.6f) * k,
                    d2 * Rnd(22f, 46f) * k, Rnd(5.8f, 10f) * k * FireSize, Rnd(1.1f, 1.85f), Color.white, 35f);
            }
            for (int i = 0; i < ViewCount(InnerCount); i++)
            {
                Vector3 d2 = Hemi(0f);
                One(ball, centre + d2 * Rnd(0.3f, 2f) * k,
                    d2 * Rnd(4f, 18f) * k, Rnd(6.2f, 10.5f) * k * FireSize, Rnd(1.2f, 1.9f), Color.white, 30f);
            }
            for (int i = 0; i < ViewCount(CrownCount); i++)
            {
                Vector3 d2 = (Vector3.up + Random.insideUnitSphere * 0.4f).normalized;
                One(ball, centre + d2 * Rnd(0.5f, 2f) * k,
                    d2 * Rnd(28f, 52f) * k, Rnd(6f, 10f) * k * FireSize, Rnd(1.3f, 2f), Color.white, 35f);
            }
            // Long pillar through the centre.
            for (int i = 0; i < ViewCount(PillarCount); i++)
            {
                // Directions within a narrow cone around straight up; launched at 70..104 m/s
                // times k, the fastest puffs of the ball.
                Vector3 d2 = (Vector3.up + Random.insideUnitSphere * 0.12f).normalized;
                One(ball, centre + d2 * Rnd(1f, 3f) * k,
                    d2 * Rnd(70f, 104f) * k, Rnd(5f, 8.5f) * k * FireSize, Rnd(1.5f, 2.2f), Color.white, 35f);
            }

            // Fire for the later re-ignitions.
            var fireGrad = Grad(
                0f, new Color(1f, 0.86f, 0.5f, FireAlpha),
                0.30f, new Color(1f, 0.58f, 0.14f, FireAlpha),
                0.7f, new Color(0.85f, 0.33f, 0.06f, FireAlpha * 0.6f),
                1f, new Color(0.4f, 0.14f, 0.03f, 0f));
            // Created here but only emitted into by the re-ignitions in Burst.
            fire = PS("fire", FireMat, 64, -0.08f, 3f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.3f)), fireGrad);

            var hotGrad = Grad(0f, new Color(1f, 0.96f, 0.82f, 0.85f),
                0.45f, new Color(1f, 0.7f, 0.3f, 0.55f), 1f, new Color(1f, 0.4f, 0.1f, 0f));
            // Short white-hot core puffs, 0.3 to 0.55 seconds.
            hot = PS("hot", HotMat, 32, 0f, 2.5f,
                new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.25f)), hotGrad);
            // ViewCount(18) is 3 puffs at nearView 0.
            for (int i = 0; i < ViewCount(18); i++)
            {
                Vector3 d2 = Hemi(-0.05f);
                One(hot, centre + d2 * Rnd(0f, 2.2f) * k, d2 * Rnd(6f, 20f) * k, Rnd(7f, 12f) * k, Rnd(0.3f, 0.55f), Color.white, 0f);
            }

            // ---- fiery tongues racing up the column ----
            var jet = PS("jet", HotMat, 48, -0.2f, 1.2f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.6f)),
                Grad(0f, new Color(1f, 1f, 0.95f, 1f),
                0.35f, new Color(1f, 0.9f, 0.6f, 0.85f),
                1f, new Color(1f, 0.55f, 0.2f, 0f)));
            // Narrow upward jets, dragged and pulled down slightly by negative gravity modifier
            // values.
            for (int i = 0; i < ViewCount(JetCount); i++)
            {
                Vector3 d2 = (Vector3.up + Random.insideUnitSphere * 0.1f).normalized;
                One(jet, centre + d2 * Rnd(0f, 2f) * k, d2 * Rnd(55f, 95f) * k,
                    Rnd(3.5f, 6.5f) * k, Rnd(0.35f, 0.6f), Color.white, 0f);
            }

            // ---- the standing column: stepped soft cards ----
            colSegs = new Card[ColumnSegs];
            // Segment 0 sits at the foot and gets a whiter tint than the rest.
            for (int i = 0; i < colSegs.Length; i++)
                colSegs[i] = MakeCard(SoftAdd,
                    i == 0 ? new Color(1f, 0.97f, 0.9f, 1f) : new Color(1f, 0.9f, 0.72f, 1f));
            // Flat ring that opens at the column top after it has risen; drawn by Burst.
            topRing = MakeCard(RingMat, new Color(1f, 0.88f, 0.66f, 1f), flat: true);

            // ---- smoke ----
            // Warm near the start, then a charcoal ramp.
            AlphaMul = smokeMul;
            // Built after AlphaMul becomes smokeMul, so smoke, wisps and dust share the smoke
            // multiplier.
            var smokeGrad = Grad(
                0f, new Color(0.7f, 0.34f, 0.12f, 0f),
                0.06f, new Color(0.4f, 0.2f, 0.1f, SmokeAlpha),
                0.2f, new Color(0.12f, 0.095f, 0.08f, SmokeAlpha),
                0.7f, new Color(0.07f, 0.066f, 0.062f, SmokeAlpha * 0.82f),
                1f, new Color(0.06f, 0.06f, 0.06f, 0f));
            // Smoke emitted now plus three delayed waves from Burst share these 128 slots.
            smoke = PS("smoke", SmokeMat, 128, -0.05f, 1.7f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.9f)), smokeGrad);
            wisp = PS("wisp", SmokeMat, 32, -0.05f, 1.2f,
                new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.7f)),
                Grad(0f, new Color(0.45f, 0.42f, 0.4f, 0f), 0.15f, new Color(0.42f, 0.4f, 0.38f, 0.5f),
                     1f, new Color(0.3f, 0.3f, 0.3f, 0f)));
            // First wave: 24/3 + 2 = 10 puffs with the default SmokeCount, before SmokeWave's own
            // view scaling.
            SmokeWave(SmokeCount / 3 + 2, 0.5f, 0.6f);

            // ---- dusty ground sweep ----
            dust = PS("dust", DustMat, 48, -0.02f, 3f,
                new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.4f, 1f), new Keyframe(1f, 2.1f)),
                Grad(0f, new Color(0.64f, 0.56f, 0.47f, 0f), 0.1f, new Color(0.62f, 0.54f, 0.46f, DustAlpha),
                     0.55f, new Color(0.55f, 0.5f, 0.45f, DustAlpha * 0.6f),
                     1f, new Color(0.5f, 0.47f, 0.44f, 0f)));
            // Builds an orthonormal pair in the ground plane; when the normal is close to world
            // forward the first cross is near zero, so world right is used instead.
            Vector3 g1 = Vector3.Cross(groundN, Vector3.forward);
            if (g1.sqrMagnitude < 0.01f) g1 = Vector3.Cross(groundN, Vector3.right);
            g1.Normalize();
            Vector3 g2 = Vector3.Cross(groundN, g1);
            // Dust count is not scaled by view distance.
            for (int i = 0; i < DustCount; i++)
            {
                // Angles are evenly spaced in DustCount slots with up to 0.9 of a slot of jitter,
                // so the ring has no large gaps.
                float ang = (i + Rnd(0f, 0.9f)) * Mathf.PI * 2f / DustCount;
                Vector3 dir = g1 * Mathf.Cos(ang) + g2 * Mathf.Sin(ang);
                // Launched along the ground, just above it.
                One(dust, ground + dir * 2f * k + groundN * Rnd(0.6f, 1.2f),
                    dir * Rnd(30f, 46f) * k + groundN * Rnd(1f, 3.5f), Rnd(2.6f, 4.6f) * k, Rnd(0.9f, 1.6f), Color.white, 25f);
            }

            // ---- embers ----
            AlphaMul = 1f;
            // AlphaMul was reset to 1, so embers keep full alpha at any distance and only their
            // count shrinks.
            ember = PS("ember", EmberMat, 96, 1.5f, 0.6f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)),
                Grad(0f, new Color(1f, 0.92f, 0.65f, 1f), 0.5f, new Color(1f, 0.55f, 0.15f, 0.9f),
                     1f, new Color(1f, 0.3f, 0.05f, 0f)));
            // 44 × 1.6 = 70 embers with the camera far, and int(70.4 × 0.25) = 17 at nearView 0.
            for (int i = 0; i < (int)(EmberCount * 1.6f * Mathf.Lerp(0.25f, 1f, nearView)); i++)
            {
                Vector3 d2 = Hemi(0.05f);
                One(ember, centre + d2 * Rnd(0.5f, 2f), d2 * Rnd(20f, 52f) * k, Rnd(0.18f, 0.34f), Rnd(0.7f, 1.5f), Color.white, 0f);
            }

            // Clods thrown off the ground, skipped when the camera is close.
            clods = PS("clods", ClodMat, 48, 2.6f, 0.3f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.8f)),
                Grad(0f, new Color(0.2f, 0.16f, 0.12f, 0.95f), 0.8f, new Color(0.16f, 0.13f, 0.1f, 0.9f),
                     1f, new Color(0.14f, 0.12f, 0.1f, 0f)));
            // Below 0.45 no clods are emitted at all.
            if (nearView > 0.45f)
                for (int i = 0; i < ChunkCount; i++)
                {
                    // Steep upward directions; speeds grow with sqrt(k) rather than k, so a blast
                    // twice the size throws clods about 1.41 times faster.
                    Vector3 d2 = Hemi(0.35f);
                    One(clods, ground + groundN * 0.5f + d2 * Rnd(0.5f, 2.5f) * k,
                        d2 * Rnd(9f, 20f) * Mathf.Sqrt(k), Rnd(0.35f, 0.8f) * k, Rnd(1.1f, 1.8f), Color.white, 120f);
                }

            // ---- the crows, blown off in every direction ----
            Crows.Blown(centre, CrowCount, 46f * Mathf.Sqrt(k), seed + 5, 1.6f);
            // Feather bursts at the source, in four directions.
            for (int i = 0; i < 4; i++)
            {
                // Four directions a quarter turn apart, each jittered by up to one radian.
                float a = i * Mathf.PI * 0.5f + Rnd(0f, 1f);
                ItachiFx.Feathers(centre, 12, 1.6f,
                    new Vector3(Mathf.Cos(a), 0.55f, Mathf.Sin(a)) * 10f);
            }

            // ---- flashes + shockwaves ----
            flashWhite = MakeCard(SoftAdd, new Color(1f, 0.98f, 0.94f, 1f));
            // Flashes, rings and the scorch are built now and animated only in Burst.
            flashWarm = MakeCard(SoftAdd, new Color(1f, 0.68f, 0.3f, 1f));
            ring1 = MakeCard(RingOverMat, new Color(1f, 0.9f, 0.74f, 1f), flat: true);
            ring2 = MakeCard(RingOverMat, new Color(1f, 0.55f, 0.2f, 1f), flat: true);
            shell = MakeCard(RingMat, new Color(1f, 0.97f, 0.92f, 1f));
            scorch = MakeCard(ScorchMat, new Color(0.02f, 0.015f, 0.01f, 1f), flat: true);

            // A light exists only when the premonition ran; otherwise one is built here.
            if (!light)
            {
                var lg = new GameObject("CrowBlastLight");
                lg.transform.SetParent(transform, false);
                light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = new Color(1f, 0.62f, 0.3f);
            }
            // Lifted 2 m and given a range of 3.2 R; Burst then fades it from LightPeak.
            light.transform.position = centre + Vector3.up * 2f;
            light.range = R * 3.2f;
            light.intensity = LightPeak;

            // The shake reaches out to 3.5 R from the centre.
            if (Shake > 0f)
                ShakeEmitter.CreateSimpleShakeEmitter(centre,
                    new Wave { amplitude = Shake, frequency = 20f },
                    ShakeTime, R * 3.5f, true);

            Snd.Sfx("CloneBlast", gameObject);
            // Draws burst time zero straight away so the flash shows on the detonation frame.
            Burst(0f);
        }

        /// <summary>
        /// Emits one smoke wave: n is scaled down to 30% when the camera is close (10 becomes 3)
        /// but never below one. Positions spread across radiusFrac of R, and up scales the upward
        /// drift, which is how later waves climb the column.
        /// </summary>
        void SmokeWave(int n, float radiusFrac, float up)
        {
            n = Mathf.Max(1, (int)(n * Mathf.Lerp(0.3f, 1f, nearView)));
            for (int i = 0; i < n; i++)
            {
                Vector3 d = Hemi(0.05f);
                // Starts are lifted 0.5..3 m and drift upward at 1.2..3.6 m/s times up, on top of
                // the outward speed.
                One(smoke, centre + d * Rnd(0.15f, radiusFrac) * R + Vector3.up * Rnd(0.5f, 3f),
                    d * Rnd(4f, 11f) * k + Vector3.up * Rnd(1.2f, 3.6f) * up,
                    Rnd(7f, 12f) * k * SmokeSize, Rnd(2.6f, 4.1f) * SmokeLife, Color.white, 20f);
            }
        }

        /// <summary>
        /// Scales a count by view distance, keeping at least one for positive n and zero otherwise:
        /// 20 at nearView 0.5 gives round(20 × 0.575) = 12.
        /// </summary>
        int ViewCount(int n) => n > 0 ? Mathf.Max(1, Mathf.RoundToInt(n * Mathf.Lerp(NearCount, 1f, nearView))) : 0;

        /// <summary>
        /// Cubic ease-out clamped to 0..1: 0.5 maps to 0.875, so growth is front-loaded.
        /// </summary>
        static float EaseOut(float x) { x = Mathf.Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); }

        /// <summary>
        /// Animates the burst at b seconds after detonation. A stage machine releases delayed smoke
        /// and fire waves as b passes 0.16, 0.36, 0.55 and 0.85; every call also recomputes the
        /// column, top ring, flashes, ground rings and light purely from b.
        /// </summary>
        void Burst(float b)
        {
            // Quiet blasts never built the burst objects.
            if (quiet) return;

            // Smoke keeps being born for a while, waves 2 and 3 sheared up the column.
            if (wave == 0 && b >= 0.16f) { wave = 1; SmokeWave(SmokeCount / 3, 0.85f, 1.2f); }
            // The stages are tested in order within one call, so a long frame that jumps b from
            // 0.1 to 0.6 releases waves 1, 2 and 3 together.
            if (wave == 1 && b >= 0.36f)
            {
                wave = 2;
                SmokeWave(SmokeCount / 3, 0.65f, 2.4f);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 d = Hemi(0f);
                    One(wisp, centre + d * Rnd(0.6f, 1f) * R, d * Rnd(2f, 6f), Rnd(6f, 10f) * k, Rnd(2.6f, 3.6f) * SmokeLife, Color.white, 15f);
                }
            }
            // Wave 3 rises fastest (up 3.4) and re-lights fire only when the camera is not close.
            if (wave == 2 && b >= 0.55f)
            {
                wave = 3;
                SmokeWave(SmokeCount / 4, 0.5f, 3.4f);
                // Re-ignitions: fire again after the head passes.
                for (int i = 0; i < (nearView > 0.4f ? 7 : 0); i++)
                {
                    Vector3 d = Hemi(0.1f);
                    One(fire, centre + d * Rnd(0.15f, 0.7f) * R, Vector3.up * Rnd(4f, 9f) + d * 2f,
                        Rnd(1.6f, 2.8f) * k, Rnd(0.45f, 0.8f), Color.white, 40f);
                }
            }
            // The last stage adds five smaller flames and no smoke.
            if (wave == 3 && b >= 0.85f)
            {
                wave = 4;
                for (int i = 0; i < (nearView > 0.4f ? 5 : 0); i++)
                {
                    Vector3 d = Hemi(0.2f);
                    One(fire, centre + d * Rnd(0.15f, 0.65f) * R, Vector3.up * Rnd(3f, 7f),
                        Rnd(1.4f, 2.4f) * k, Rnd(0.4f, 0.7f), Color.white, 40f);
                }
            }

            // ---- the pillar: stepped cards and a topper, both fading ----
            float far = Mathf.Lerp(0.1f, 1f, nearView);   // smoke is what reads over distance
            // Height eases from 2 m to ColumnH × k, reaching full height at b = ColumnRise: at b =
            // 0.065 it is 87.5% of the way.
            float height = Mathf.Lerp(2f, ColumnH * k, EaseOut(b / ColumnRise));
            // Holds at 1 until b = 0.06, then falls linearly to zero at b = 0.06 + ColumnLife,
            // 0.91 with the defaults.
            float fade = Mathf.Clamp01(1f - (b - 0.06f) / ColumnLife);
            // Width opens from 2k to ColumnW × k over 0.18 s and is scaled down to 55% by b =
            // ColumnLife.
            float w = Mathf.Lerp(2f * k, ColumnW * k, EaseOut(b / 0.18f))
                      * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(b / ColumnLife));   // while it shrinks
            // The column stands along world up unless the ground is steeper than 60 degrees, in
            // which case it leans out along the ground normal.
            Vector3 up = groundN.y > 0.5f ? Vector3.up : groundN;
            Vector3 baseP = ground;
            // Smoothstep on nearView makes the column all but vanish when the camera is inside it.
            fade *= Mathf.SmoothStep(0f, 1f, nearView);

            // Cards start at the foot; each sits higher and narrower than the
            // one below, so the stack reads as one tapering rise.
            SetCard(column, baseP + up * height * 0.5f, w, 0f);
            // colSegs only exists after a loud Detonate.
            if (colSegs != null)
            {
                for (int i = 0; i < colSegs.Length; i++)
                {
                    // Each segment sits at the middle of its equal share of the current height.
                    float ti = height * (i + 0.5f) / colSegs.Length;
                    // Widths taper from 1.25 w at the foot to 0.7 w at the top; the divisor is at
                    // least 1 so a single segment gets no division by zero.
                    float width = w * Mathf.Lerp(1.25f, 0.7f, (float)i / Mathf.Max(1, colSegs.Length - 1));
                    // Alpha uses fade squared, so at half fade a segment shows at a quarter
                    // strength; the foot gets 20% extra. The vertical stretch is the segment
                    // height over its width times 1.4, clamped to 1..2.2.
                    SetCard(colSegs[i], baseP + up * ti, width * 1.6f,
                        ColumnSegAlpha * fade * fade * far * (i == 0 ? 1.2f : 1f), 0f,
                        Mathf.Clamp(height / colSegs.Length / Mathf.Max(0.1f, width) * 1.4f, 1f, 2.2f));
                }
            }

            // The top ring begins at 0.8 × ColumnRise, about 0.104 s, and is hidden before then.
            float topT = b - ColumnRise * 0.8f;
            // Placed at 92% of the full column height whatever the current height; it widens
            // toward 1.4 R over 0.45 s and fades out by 0.5 s after starting.
            SetCard(topRing, baseP + up * ColumnH * k * 0.92f,
                Mathf.Lerp(2f, R * 1.4f, EaseOut(topT / 0.45f)), topT < 0f ? 0f : 0.7f * Mathf.Clamp01(1f - topT / 0.5f));

            // ---- flashes + shockwaves ----
            // White-hot blink, warm bloom, a thin bright ring dead on the
            // ground, then a second, warmer ring rolling out behind it.
            SetCard(flashWhite, centre + Vector3.up * 3f * k,
                Mathf.Lerp(3f, 17f * k, EaseOut(b / 0.09f)),
                FlashAlpha * Mathf.Lerp(0.04f, 1f, nearView) * Mathf.Clamp01(1f - b / 0.22f), 0f, 1.8f);
            // The warm bloom grows toward 25k and is gone by b = 0.34.
            SetCard(flashWarm, centre, Mathf.Lerp(6f, 25f * k, EaseOut(b / 0.3f)),
                0.6f * far * Mathf.Clamp01(1f - b / 0.34f));
            // First ground ring reaches 2.9 R and is gone by b = 0.44; near cameras still see at
            // least 40% of its alpha.
            SetCard(ring1, ground + groundN * 0.18f, Mathf.Lerp(3f, R * 2.9f, EaseOut(b / 0.42f)),
                0.9f * Mathf.Lerp(0.4f, 1f, nearView) * Mathf.Pow(Mathf.Clamp01(1f - b / 0.44f), 1.2f));
            // The second ring starts 0.07 s later, sits slightly lower and spreads more slowly to
            // 2.1 R.
            float ring2T = b - 0.07f;
            SetCard(ring2, ground + groundN * 0.14f, Mathf.Lerp(2f, R * 2.1f, EaseOut(ring2T / 0.6f)),
                ring2T < 0f ? 0f : 0.6f * Mathf.Clamp01(1f - ring2T / 0.62f));

            if (light)
            {
                // Fades with the square of the remaining fraction of 0.95 s: at b = 0.475
                // intensity is a quarter of LightPeak.
                float u = Mathf.Clamp01(1f - b / 0.95f);
                light.intensity = LightPeak * u * u;
                // Switched off after 0.95 s so the light costs nothing for the rest of the
                // effect's life.
                if (b > 0.95f) light.enabled = false;
            }
        }
    }
}
