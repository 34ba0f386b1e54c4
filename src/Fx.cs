using RoR2;
using R2API;
using UnityEngine;

namespace ItachiMod
{
    // Self-made VFX: slash crescents, hit flashes and rings, flame and smoke materials,
    // scattering feathers, crow meshes, and the kunai / shuriken props with their facing.
    public static class ItachiFx
    {
        static Material slash, flash, line, ring, featherMat, crowMat, flameMat, flameCore, trailMat, ptcMat, ember, smoke;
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
                float spread = 10.0f * Mathf.Deg2Rad;     // where the blade starts
                float mid = 170.0f * Mathf.Deg2Rad;       // where the blade ends
                float bulge = 0.40f;                      // radius the stroke runs along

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
                        float t = (ang - spread) / (mid - spread);

                        // Half-thickness at that point — a sine bulge peaking at the middle.
                        float half = 0.055f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f)), 0.8f)
                                     + 0.004f;
                        float d = Mathf.Abs(r - bulge);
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

        static Texture2D T(string f) { var t = Media.Texture(f); if (t) t.wrapMode = TextureWrapMode.Clamp; return t; }

        /// Additive line streak used for the hit shards.
        public static Material Line
        {
            get
            {
                if (!line) { line = Fx.Additive(T("Storm_2itceff1_line01_0.png")); line.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f)); }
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
                if (!featherMat) { featherMat = Fx.AlphaTex(T("Storm_2itceff1_01_0.png")); featherMat.SetColor("_TintColor", new Color(0.03f, 0.03f, 0.045f, 1f)); }
                return featherMat;
            }
        }
        /// Additive flame sheet, plus the plain warm cores that sit inside it.
        public static Material FlameMat
        {
            get
            {
                if (!flameMat) { flameMat = Fx.Additive(T("Storm_1efb_ktn09_0.png")); flameMat.mainTexture.wrapMode = TextureWrapMode.Clamp; flameMat.SetColor("_TintColor", new Color(1f, 0.42f, 0.1f, 1f)); }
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
            Material _;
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
            Vector3 spinAxis = Vector3.Cross(Vector3.up, fwd);
            if (spinAxis.sqrMagnitude < 0.0001f) spinAxis = Vector3.right;
            spinAxis.Normalize();
            Vector3 up = Vector3.Cross(fwd, spinAxis).normalized;
            // For level travel, up comes out as world up, so spinDeg turns the disc flat in the
            // horizontal plane. Vertical travel falls back to world right as the spin axis.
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
        public static void Feathers(Vector3 at, int count, float spread, Vector3 push)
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
}
