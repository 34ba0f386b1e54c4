using System.Collections.Generic;
using RoR2;
using R2API;
using UnityEngine;

namespace ItachiMod
{
    // Self-made VFX: slash crescents, hit flashes and rings, flame and smoke materials,
    // scattering feathers, crow meshes, and the kunai / shuriken props with their facing.
    public static class ItachiFx
    {
        static Material slash, flash, line, ring, featherMat, crowMat, flameMat, flameCore, trailMat, ember, smoke;
        static Mesh[] crowMeshes;
        static Mesh kunaiMesh, shurikenMesh;
        static Material kunaiMat, shurikenMat;
        static Texture2D crescent, trailTex;

        public static void Prepare() { }

        public static Material Slash
        {
            get
            {
                if (!slash)
                {
                    // Additive crescent: the stroke is the bright part, the rest drops out.
                    slash = Fx.Additive(Crescent);
                    slash.SetColor("_TintColor", new Color(0.95f, 0.97f, 1f, 1f));
                }
                return slash;
            }
        }

        public static Texture2D Crescent
        {
            get
            {
                if (crescent) return crescent;
                // A crescent stroke built in code: a thin arc around an anchor that sits low,
                // thickest in the middle and tapering to the tips, with a soft bloom around it.
                const int n = 128;
                crescent = new Texture2D(n, n, TextureFormat.RGBA32, true);
                var px = new Color[n * n];
                float startAng = 10.0f * Mathf.Deg2Rad;   // where the blade starts
                float endAng = 170.0f * Mathf.Deg2Rad;    // where the blade ends
                float arcRadius = 0.40f;                  // radius the stroke runs along

                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Dividing by n - 1 puts the first and last columns exactly at -0.5 and
                        // 0.5.
                        float u = x / (float)(n - 1) - 0.5f;
                        float v = y / (float)(n - 1) - 0.38f;     // anchor sits low
                        float r = Mathf.Sqrt(u * u + v * v);
                        // Atan2 gives -π..π measured from the anchor, so only the upper arc from
                        // 10° to 170° maps t into 0..1.
                        float ang = Mathf.Atan2(v, u);

                        // Angle travelled along the blade: 0 at one tip, 1 at the other.
                        float t = (ang - startAng) / (endAng - startAng);

                        // Half-thickness at that point — a sine bulge peaking at the middle.
                        float half = 0.055f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f)), 0.8f)
                                     + 0.004f;
                        float d = Mathf.Abs(r - arcRadius);
                        float m = Mathf.Clamp01(1f - d / half);

                        // Smooth the edge, then add a soft bloom around the stroke.
                        m = m * m * (3f - 2f * m);
                        float bloom = Mathf.Clamp01(1f - d / (half * 3.2f)) * 0.25f * Mathf.Sin(Mathf.PI * t);

                        // Only angles strictly inside the blade get any alpha.
                        float envelope = (t > 0f && t < 1f) ? Mathf.Max(m * Mathf.Pow(t, 0.35f), bloom) : 0f;

                        px[y * n + x] = new Color(1f, 1f, 1f, envelope);
                    }
                crescent.SetPixels(px);
                // Apply(true) rebuilds the mipmaps the texture was created with.
                crescent.Apply(true);
                crescent.wrapMode = TextureWrapMode.Clamp;
                return crescent;
            }
        }
        public static Material Flash
        {
            get
            {
                if (!flash) { flash = Fx.Additive(Fx.Soft); flash.SetColor("_TintColor", new Color(1f, 0.98f, 0.94f, 1f)); }
                return flash;
            }
        }

        static Texture2D LoadClamped(string f) { var t = Media.Texture(f); if (t) t.wrapMode = TextureWrapMode.Clamp; return t; }

        /// Additive line streak used for the hit shards.
        public static Material Line
        {
            get
            {
                if (!line) { line = Fx.Additive(LoadClamped("Storm_2itceff1_line01_0.png")); line.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f)); }
                return line;
            }
        }
        public static Material RingMat
        {
            get
            {
                if (!ring) { ring = Fx.Additive(Fx.Ring); ring.SetColor("_TintColor", new Color(1f, 0.96f, 0.92f, 1f)); }
                return ring;
            }
        }

        // ------------------------------------------------------------------ ravens

        /// Near-black alpha-blended feathers.
        public static Material FeatherMat
        {
            get
            {
                if (!featherMat) { featherMat = Fx.AlphaTex(LoadClamped("Storm_2itceff1_01_0.png")); featherMat.SetColor("_TintColor", new Color(0.03f, 0.03f, 0.045f, 1f)); }
                return featherMat;
            }
        }
        /// Additive flame sheet, plus the plain warm cores that sit inside it.
        public static Material FlameMat
        {
            get
            {
                if (!flameMat) { flameMat = Fx.Additive(LoadClamped("Storm_1efb_ktn09_0.png")); flameMat.mainTexture.wrapMode = TextureWrapMode.Clamp; flameMat.SetColor("_TintColor", new Color(1f, 0.42f, 0.1f, 1f)); }
                return flameMat;
            }
        }
        public static Material FlameCore
        {
            get
            {
                if (!flameCore) { flameCore = Fx.Additive(Fx.Soft); flameCore.SetColor("_TintColor", new Color(1f, 0.86f, 0.55f, 1f)); }
                return flameCore;
            }
        }
        /// A soft, slightly flickering orange band for trails.
        public static Material TrailMat
        {
            get
            {
                if (!trailMat) { trailMat = Fx.Additive(TrailTex); trailMat.SetColor("_TintColor", new Color(1f, 0.38f, 0.08f, 1f)); }
                return trailMat;
            }
        }
        static Texture2D TrailTex
        {
            get
            {
                if (trailTex) return trailTex;
                trailTex = new Texture2D(64, 32, TextureFormat.RGBA32, false);
                var px = new Color[64 * 32];
                // The fixed seed gives the same flicker pattern every run.
                var rnd = new System.Random(5);
                var flick = new float[64];
                for (int i = 0; i < 64; i++) flick[i] = 0.75f + 0.25f * (float)rnd.NextDouble();

                for (int v = 0; v < 32; v++)
                    for (int u = 0; u < 64; u++)
                    {
                        // a is 1 at both edge rows and near 0 in the middle, so the band is opaque
                        // at its centre and clear at its edges.
                        float a = Mathf.Abs(v / 31f * 2f - 1f);          // across the width
                        // Each column averages its flicker with the next one. % 64 pairs column 63
                        // with column 0, so the pattern wraps without a seam.
                        float w = Mathf.Pow(Mathf.Clamp01(1f - a), 1.6f) * Mathf.Lerp(flick[u], flick[(u + 1) % 64], 0.5f);
                        px[v * 64 + u] = new Color(1f, 1f, 1f, w);
                    }
                trailTex.SetPixels(px);
                trailTex.Apply();
                trailTex.wrapMode = TextureWrapMode.Clamp;
                return trailTex;
            }
        }

        /// The flame sheet's eight cells, each its own material so a caller can pick one.
        static Material[] cells;
        public static Material FlameCell(int k)
        {
            if (cells == null)
            {
                cells = new Material[8];
                for (int i = 0; i < 8; i++)
                {
                    // Each cell copies FlameMat once on first use. Later changes to FlameMat do
                    // not reach the cells.
                    var m = new Material(FlameMat);
                    m.mainTextureScale = new Vector2(0.25f, 0.5f);
                    // The sheet is a 4 × 2 grid. Cells 0–3 are the top row, at V offset 0.5, from
                    // left to right, and 4–7 are the bottom row.
                    m.mainTextureOffset = new Vector2((i % 4) * 0.25f, i < 4 ? 0.5f : 0f);
                    cells[i] = m;
                }
            }
            // & 7 folds any int, negatives included, into 0..7.
            return cells[k & 7];
        }
        public static Material EmberMat
        {
            get { if (!ember) { ember = Fx.Additive(Fx.Soft); ember.SetColor("_TintColor", new Color(1f, .55f, .15f, 1f)); } return ember; }
        }
        public static Material SmokeMat
        {
            get { if (!smoke) { smoke = Fx.AlphaTex(Fx.Cloud); smoke.SetColor("_TintColor", new Color(.16f, .13f, .12f, .55f)); } return smoke; }
        }

        public static Mesh[] CrowMeshes         // all parts, for drawing a crow as itself
        {
            get
            {
                if (crowMeshes == null)
                {
                    var model = Media.Model("Crow");
                    crowMeshes = new Mesh[model.meshes.Length];
                    for (int i = 0; i < crowMeshes.Length; i++)
                        crowMeshes[i] = Rigs.PropMesh("Crow", i, out _);
                }
                return crowMeshes;
            }
        }
        public static Material CrowMat
        {
            get
            {
                if (!crowMat)
                {
                    crowMat = new Material(Rigs.Mat("Storm_2corbody_0.png"));
                    crowMat.color = new Color(0.11f, 0.11f, 0.14f);     // near-black feathers, still readable
                    if (crowMat.HasProperty("_SpecularStrength")) crowMat.SetFloat("_SpecularStrength", 0.35f);
                }
                return crowMat;
            }
        }

        /// The kunai and the shuriken props, tinted a cool steel.
        static Material steel;
        public static Mesh KunaiMesh(out Material m)
        {
            if (!kunaiMesh) kunaiMesh = Rigs.PropMesh("Props", 0, out kunaiMat);
            m = Steel(kunaiMat);
            return kunaiMesh;
        }
        public static Mesh ShurikenMesh(out Material m)
        {
            if (!shurikenMesh) shurikenMesh = Rigs.PropMesh("Props", 1, out shurikenMat);
            m = Steel(shurikenMat);
            return shurikenMesh;
        }

        /// Scale factor that makes a shuriken's larger XZ bounds extent match `diameter`.
        public static float ShurikenFit(float diameter)
        {
            var m = ShurikenMesh(out _);
            var b = m ? m.bounds.size : Vector3.one;
            float mx = Mathf.Max(b.x, b.z);
            // For example, a diameter of 1 on a mesh 0.5 wide gives 2. A missing or flat mesh
            // gives 1.
            return mx > 0.0001f ? diameter / mx : 1f;
        }

        /// A shuriken's world rotation: its Y spin, banked toward the camera, and oriented
        /// along travel. When travel collapses onto the spin axis it falls back to world
        /// forward, then to world right.
        public static Quaternion ShurikenFacing(Vector3 at, Vector3 travel, float spinDeg)
        {
            var cam = Fx.Cam();
            Vector3 toCam = cam ? (cam.transform.position - at).normalized : Vector3.up;
            // The spin axis leans 60% of the way from world up toward the camera, so the disc face
            // stays partly visible.
            Vector3 spinUp = Vector3.Slerp(Vector3.up, toCam, 0.6f);
            if (spinUp.sqrMagnitude < 0.0001f) spinUp = Vector3.up;
            spinUp.Normalize();
            Vector3 fwd = Vector3.ProjectOnPlane(travel.sqrMagnitude > 1e-6f ? travel : Vector3.forward, spinUp);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.ProjectOnPlane(Vector3.forward, spinUp);
            if (fwd.sqrMagnitude < 0.0001f)
                fwd = Vector3.right;
            // The spin is applied last, about the already oriented local Y, so it turns the disc
            // within its own plane.
            return Quaternion.LookRotation(fwd.normalized, spinUp)
                 * Quaternion.AngleAxis(spinDeg, Vector3.up);
        }

        /// Rotation for a shuriken whose forward axis follows `travel` and whose up axis is
        /// perpendicular to both travel and world-up's cross product, twisted by `spinDeg`
        /// around its local up. Use with ItachiFx.ShurikenMesh().
        public static Quaternion ShurikenFlat(Vector3 travel, float spinDeg)
        {
            Vector3 fwd = travel.sqrMagnitude > 1e-6f ? travel.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side.Normalize();
            Vector3 up = Vector3.Cross(fwd, side).normalized;
            // For level travel, up comes out as world up, so spinDeg turns the disc flat in the
            // horizontal plane. Vertical travel falls back to world right as the side axis.
            return Quaternion.LookRotation(fwd, up) * Quaternion.AngleAxis(spinDeg, Vector3.up);
        }

        static Material Steel(Material src)
        {
            // This is built once from whichever prop material is asked for first, and the kunai
            // and the shuriken then share it.
            if (!steel)
            {
                steel = new Material(src);
                steel.color = new Color(0.62f, 0.64f, 0.7f);
                if (steel.HasProperty("_SpecularStrength")) steel.SetFloat("_SpecularStrength", 0.6f);
            }
            return steel;
        }

        // ------------------------------------------------------------------ motion

        public static Billboard Quad(Material m, Vector3 at, float size, float life, float roll = 0f,
                                     float grow = 1f, float spin = 0f, Vector2? stretch = null, float alphaPow = 1f)
        {
            var go = Fx.Quad(null, m, "ItachiFxQuad");
            go.transform.position = at;
            var b = go.AddComponent<Billboard>();
            b.size = size; b.life = life; b.roll = roll; b.grow = grow; b.spin = spin;
            b.stretch = stretch ?? Vector2.one; b.alphaPow = alphaPow;
            // Ticking once here sets rotation, scale and alpha before the quad is first drawn.
            b.Tick();                                 // never a frame's delay
            return b;
        }

        /// One slash: the crescent quad rolled toward the swing, growing and spinning as it fades.
        public static void Cut(Vector3 at, float roll, float size = 1.5f, float life = 0.13f)
            => Quad(Slash, at, size, life, roll, 1.18f, -260f, new Vector2(1.25f, 0.7f), 1.6f);

        /// Hit confirm — a flash, plus an impact ring on strong hits or line shards otherwise.
        public static void Impact(Vector3 at, bool strong, int seed)
        {
            var rnd = new System.Random(seed);
            Quad(Flash, at, strong ? 0.7f : 0.5f, strong ? 0.09f : 0.06f, 0f, 1.3f, 0f, null, 1.8f);
            if (strong)
            {
                Quad(RingMat, at, 0.55f, 0.14f, 0f, 2.1f, 0f, null, 1.6f);
                return;
            }
            // Four shards off the point, slightly jittered — not a synchronised ring.
            int n = 4;
            // The base angle lies in 0–90°, the shards sit 90° apart, and each gets up to 18° of
            // jitter. The same seed always gives the same pattern.
            float a0 = (float)rnd.NextDouble() * 90f;
            for (int i = 0; i < n; i++)
            {
                float a = a0 + i * (360f / n) + (float)rnd.NextDouble() * 18f;
                var q = Quad(Line, at, strong ? 1.7f : 1.0f, strong ? 0.15f : 0.1f, a, 1.55f, 0f, new Vector2(1f, 0.06f), 1.4f);
                // This pushes each shard out along its own rolled right axis by 0.45 of its width,
                // so the streaks radiate from the point instead of crossing it.
                q.offset = 0.45f;
            }
        }

        /// A finisher — two crossed cuts, a strong impact, and a brief point light.
        public static void Finisher(Vector3 at, float roll)
        {
            Cut(at, roll + 45f, 1.35f, 0.14f);
            Cut(at, roll - 45f, 1.35f, 0.14f);
            // The seed comes from the position, so repeated finishers at the same spot scatter
            // alike.
            Impact(at, strong: true, seed: (int)(at.x * 97f + at.z * 13f));
            var lt = new GameObject("ItachiFinisherLight"); lt.transform.position = at;
            var li = lt.AddComponent<Light>();
            li.type = LightType.Point; li.range = 7f; li.intensity = 3f; li.color = new Color(1f, 0.93f, 0.86f);
            // The light fades over 0.14 s, the same life as the two cuts.
            lt.AddComponent<LightFade>().life = 0.14f;
        }

        /// Dark feathers scattered from a point, tumbling and slowing as they fall.
        static ParticleSystem feathers;
        public static void Feathers(Vector3 at, int count = 6, float spread = 0.4f, Vector3 push = default)
        {
            if (!feathers)
            {
                var go = new GameObject("ItachiFeathers");
                // One shared feather system is created on first use and survives scene loads.
                Object.DontDestroyOnLoad(go);
                feathers = go.AddComponent<ParticleSystem>();
                // The system is stopped and cleared straight away so nothing plays before the
                // first burst.
                feathers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = feathers.main;
                // At most 280 feathers are alive at once across all bursts.
                main.loop = false; main.playOnAwake = false; main.maxParticles = 280;
                // World space keeps emitted feathers where they spawned.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.13f, 0.22f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                main.gravityModifier = 0.12f;

                // With the rate at zero and no shape, particles come only from the Emit calls
                // below.
                var em = feathers.emission; em.rateOverTime = 0f;
                var sh = feathers.shape; sh.enabled = false;
                var rot = feathers.rotationOverLifetime; rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
                var lim = feathers.limitVelocityOverLifetime; lim.enabled = true;
                lim.drag = 2.6f; lim.limit = 40f;
                var col = feathers.colorOverLifetime; col.enabled = true;
                var g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                                  new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                feathers.GetComponent<ParticleSystemRenderer>().sharedMaterial = FeatherMat;
            }

            var burst = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                burst.position = at + Random.insideUnitSphere * spread;
                // Velocity is a random vector up to 2.2 long, plus push, plus a 0.6 upward lift.
                // The drag at 2.6 then slows it.
                burst.velocity = Random.insideUnitSphere * 2.2f + push + Vector3.up * 0.6f;
                feathers.Emit(burst, 1);
            }
        }
    }

    public sealed class Billboard : MonoBehaviour
    {
        public float size = 1f, life = 0.1f, roll, grow = 1f, alphaPow = 1f;
        public Vector2 stretch = Vector2.one;
        float t0 = -1f; Renderer r; MaterialPropertyBlock mpb; Color baseTint;
        public float spin;                                      // degrees per second, camera-facing roll
        public float offset;                                    // lateral shift, in sizes

        Vector3 basePos;

        public void Tick()
        {
            // t0 < 0 marks the first call. Start time, origin and base tint are captured once, and
            // the property block tints this quad without touching the shared material.
            if (t0 < 0f) { t0 = Time.time; basePos = transform.position; r = GetComponent<Renderer>(); mpb = new MaterialPropertyBlock(); baseTint = r.sharedMaterial.GetColor("_TintColor"); }
            float t = Mathf.Clamp01((Time.time - t0) / life);

            var cam = Fx.Cam();
            if (cam) transform.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, roll + spin * (Time.time - t0));
            // This is an ease-out growth curve. At t = 0.5 the factor is 0.75, so a Cut quad with
            // grow 1.18 is 1 + 0.18 × 0.75 = 1.135 times its size.
            float s = size * Mathf.Lerp(1f, grow, 1f - (1f - t) * (1f - t));
            transform.localScale = new Vector3(s * stretch.x, s * stretch.y, 1f);
            // The position is rebuilt from basePos each frame along the current right axis, so the
            // shift follows the roll without adding up over frames.
            if (offset != 0f) transform.position = basePos + transform.right * (offset * s * stretch.x);

            // This fades in as well as out: alpha starts at 30% and reaches full once t = 0.028,
            // about 4 ms of a 0.13 s life. It then falls as (1 - t)^alphaPow.
            float a = Mathf.Pow(1f - t, alphaPow) * Mathf.Clamp01(t * 25f + 0.3f);
            var c = baseTint; c.a *= a;
            mpb.SetColor("_TintColor", c);
            r.SetPropertyBlock(mpb);
            if (t >= 1f) Destroy(gameObject);
        }

        void LateUpdate() { Tick(); }
    }

    public sealed class LightFade : MonoBehaviour
    {
        public float life = 0.15f;
        float t0 = -1f; float i0; Light li;
        void LateUpdate()
        {
            if (t0 < 0f) { t0 = Time.time; li = GetComponent<Light>(); i0 = li.intensity; }
            float t = (Time.time - t0) / life;
            // Intensity drops linearly from its starting value to zero over life, after which the
            // object is destroyed.
            li.intensity = i0 * Mathf.Clamp01(1f - t);
            if (t >= 1f) Destroy(gameObject);
        }
    }

    // Shared effect plumbing: the procedural sprites, particle materials on the game's cloud
    // shader, camera cards, hand-emitted particle pools and the effect prefabs the content pack
    // registers.
    public static class Fx
    {
        /// Every effect prefab made by MakeEffect; Plugin hands them to the content pack.
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
        static GameObject holder;
        static Texture2D soft, ring, cloud;
        static Mesh quad;
        static Material emberRock;
        static Shader fxShader;

        /// The prefabs live under one inactive holder, so the templates never run while their
        /// clones, spawned at the root, start active.
        public static void Prepare()
        {
            if (holder) return;
            holder = new GameObject("ItachiFxPrefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }

        public static GameObject MakeEffect(string name, System.Action<GameObject> setup)
        {
            Prepare();
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<EffectComponent>();
            setup?.Invoke(go);
            Effects.Add(new EffectDef(go));
            return go;
        }

        /// Server side: spawns the effect here and on every client. follow, when given, travels
        /// as the networked object reference.
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float genericFloat,
                                GameObject follow = null)
        {
            if (!prefab) return;
            var data = new EffectData { origin = origin, scale = scale, start = start, genericFloat = genericFloat };
            if (follow) data.SetNetworkedObjectReference(follow);
            EffectManager.SpawnEffect(prefab, data, true);
        }

        /// The camera the scene is drawn through; null in menus or before a stage is up.
        public static Camera Cam() => Camera.main;

        // ------------------------------------------------------------------ sprites

        /// White sprites whose alpha carries the shape; r is 0 at the centre and 1 at the middle
        /// of each edge.
        static Texture2D Radial(int n, System.Func<float, float> alpha)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(Mathf.Sqrt(u * u + v * v))));
                }
            t.SetPixels(px);
            t.Apply(true);
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// A soft round glow: (1 - r)², so it has no hard centre and meets zero flat at r = 1.
        public static Texture2D Soft => soft ? soft : soft = Radial(64, r => { float a = Mathf.Max(0f, 1f - r); return a * a; });

        /// A thin bright band around r = 0.78, clear inside and cut to zero at the rim.
        public static Texture2D Ring => ring ? ring : ring = Radial(128, r =>
        {
            float d = (r - 0.78f) / 0.09f;
            return Mathf.Exp(-d * d) * Mathf.Clamp01((1f - r) * 20f);
        });

        /// A billowy puff: three octaves of value noise thinned toward the rim, the rgb shaded
        /// by the same noise.
        public static Texture2D Cloud
        {
            get
            {
                if (cloud) return cloud;
                const int n = 128;
                // The fixed seed gives the same puff every run.
                var rnd = new System.Random(23);
                int[] cells = { 4, 8, 16 };
                var lat = new float[cells.Length][,];
                for (int o = 0; o < cells.Length; o++)
                {
                    lat[o] = new float[cells[o] + 1, cells[o] + 1];
                    for (int i = 0; i <= cells[o]; i++)
                        for (int j = 0; j <= cells[o]; j++) lat[o][i, j] = (float)rnd.NextDouble();
                }
                cloud = new Texture2D(n, n, TextureFormat.RGBA32, true);
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                        // Octave weights 0.5, 0.3, 0.2 keep the sum in 0..1.
                        float d = 0.5f * Noise(lat[0], cells[0], u, v) + 0.3f * Noise(lat[1], cells[1], u, v)
                                + 0.2f * Noise(lat[2], cells[2], u, v);
                        float du = u * 2f - 1f, dv = v * 2f - 1f;
                        float fall = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Sqrt(du * du + dv * dv));
                        // Full at the centre for any noise above 0.37; the edge ripples with it.
                        float a = Mathf.Clamp01((d - 0.35f + 0.65f * fall) * fall * 1.5f);
                        float b = Mathf.Lerp(0.75f, 1f, d);
                        px[y * n + x] = new Color(b, b, b, a);
                    }
                cloud.SetPixels(px);
                cloud.Apply(true);
                cloud.wrapMode = TextureWrapMode.Clamp;
                return cloud;
            }
        }

        /// Bilinear value noise over a (cells + 1)² lattice, smoothstepped between points.
        static float Noise(float[,] lat, int cells, float u, float v)
        {
            float fx = u * cells, fy = v * cells;
            int ix = Mathf.Min((int)fx, cells - 1), iy = Mathf.Min((int)fy, cells - 1);
            float tx = Mathf.SmoothStep(0f, 1f, fx - ix), ty = Mathf.SmoothStep(0f, 1f, fy - iy);
            return Mathf.Lerp(Mathf.Lerp(lat[ix, iy], lat[ix + 1, iy], tx),
                              Mathf.Lerp(lat[ix, iy + 1], lat[ix + 1, iy + 1], tx), ty);
        }

        /// A unit quad in the XY plane facing -Z, so a card turned to the camera's rotation shows
        /// its front.
        public static Mesh QuadMesh
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "ItachiQuad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                                        new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                // Clockwise as seen from -Z.
                quad.triangles = new[] { 0, 3, 2, 0, 2, 1 };
                quad.RecalculateBounds();
                return quad;
            }
        }

        /// A card with its own renderer, under parent or at the scene root when parent is null.
        public static GameObject Quad(Transform parent, Material m, string name)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        // ------------------------------------------------------------------ materials

        /// A new material on the game's cloud shader each call: white tint, alpha-blended (or
        /// additive), depth-tested but two-sided, in the transparent queue.
        public static Material Transparent(bool additive = false)
        {
            if (!fxShader) fxShader = Shader.Find("Hopoo Games/FX/Cloud Remap") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            var m = new Material(fxShader);
            m.SetColor("_TintColor", Color.white);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // The remap ramp would recolour a sprite by its alpha; these sprites carry their own
            // shading.
            if (m.HasProperty("_DisableRemapOn")) { m.SetFloat("_DisableRemapOn", 1f); m.EnableKeyword("DISABLEREMAP"); }
            m.renderQueue = 3000;
            return m;
        }

        public static Material Additive(Texture2D tex)
        {
            var m = Transparent(true);
            m.mainTexture = tex;
            return m;
        }

        /// Alpha-blended, with the alpha boost at its neutral 1.
        public static Material AlphaTex(Texture2D tex)
        {
            var m = Transparent();
            m.mainTexture = tex;
            m.SetFloat("_AlphaBoost", 1f);
            return m;
        }

        /// Soft-particle fade against scene depth (invFade), the queue, and per-vertex colour on
        /// or off; returns m itself.
        public static Material Soft3D(Material m, float invFade, int queue, bool vertexColour)
        {
            m.renderQueue = queue;
            m.SetFloat("_InvFade", invFade);
            m.EnableKeyword("SOFTPARTICLES_ON");
            foreach (var k in new[] { "VERTEXCOLOR", "VERTEXALPHA" })
                if (vertexColour) m.EnableKeyword(k); else m.DisableKeyword(k);
            if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", vertexColour ? 1f : 0f);
            if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", vertexColour ? 1f : 0f);
            return m;
        }

        /// Dark lit rock glowing orange through the game's emission fields.
        public static Material EmberRockMat
        {
            get
            {
                if (emberRock) return emberRock;
                emberRock = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                emberRock.color = new Color(0.22f, 0.17f, 0.14f);
                if (emberRock.HasProperty("_EmColor"))
                {
                    emberRock.SetColor("_EmColor", new Color(1f, 0.42f, 0.12f));
                    emberRock.SetFloat("_EmPower", 1.5f);
                }
                return emberRock;
            }
        }

        // ------------------------------------------------------------------ particles

        /// Colours are authored in linear space; particle and gradient colours are read as
        /// gamma, so they are encoded on the way in.
        static Color Gamma(Color c) => new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g),
                                                 Mathf.LinearToGammaSpace(c.b), c.a);

        /// A colour for EmitParams.startColor.
        public static Color32 Enc(Color c) => Gamma(c);

        /// Keys in (float time, Color) pairs; an odd trailing key is ignored.
        public static Gradient Grad(params object[] keys)
        {
            int n = keys.Length / 2;
            var ck = new GradientColorKey[n];
            var ak = new GradientAlphaKey[n];
            for (int i = 0; i < n; i++)
            {
                float time = (float)keys[i * 2];
                Color col = (Color)keys[i * 2 + 1];
                ck[i] = new GradientColorKey(Gamma(col), time);
                ak[i] = new GradientAlphaKey(col.a, time);
            }
            var g = new Gradient();
            g.SetKeys(ck, ak);
            return g;
        }

        /// A shared world-space system that lives across scenes and emits only through One or
        /// Emit: gravity, drag, and size and colour over each particle's life.
        public static ParticleSystem Pool(string name, Material mat, int max, float gravity, float drag,
                                          AnimationCurve size, Gradient colour)
        {
            var go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            var p = go.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false; main.playOnAwake = false; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startSpeed = 0f;
            var em = p.emission; em.enabled = false;
            var sh = p.shape; sh.enabled = false;
            if (drag > 0f)
            {
                // The limit sits out of reach, so only drag acts.
                var lim = p.limitVelocityOverLifetime;
                lim.enabled = true; lim.limit = 9999f; lim.dampen = 0f; lim.drag = drag;
                lim.multiplyDragByParticleSize = false; lim.multiplyDragByParticleVelocity = false;
            }
            var sz = p.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            var cl = p.colorOverLifetime; cl.enabled = true; cl.color = colour;
            var r = p.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return p;
        }

        /// One particle at a random roll, spinning at up to rotDeg degrees a second either way.
        public static void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, float rotDeg)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = life,
                rotation = Random.Range(0f, 360f), angularVelocity = Random.Range(-rotDeg, rotDeg)
            };
            ps.Emit(ep, 1);
        }
    }
}
