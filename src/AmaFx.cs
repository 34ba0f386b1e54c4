/*
 * Builds and caches the materials, a procedurally drawn flame texture and particle systems for
 * black-flame visuals, then uses them in three ways: one-shot flashes and bursts fired from static
 * methods, a per-frame eye glow component parented under a character's head bone, and an effect
 * prefab whose view component lays scorch decals and starts two particle layers. Every material
 * and shared system is created on first property read and reused afterwards. Black and Rim set
 * BodySheet and TendrilSheet as a side effect, and StormFlames must be set before their first read
 * because the texture choice is cached. Prepare has to run before PatchFx is used.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    /// <summary>
    /// Amaterasu rendering: the scorch patch, the black flames and the ignition burst on a victim.
    /// </summary>
    public static class AmaFx
    {
        /// <summary>
        /// Null until Prepare assigns it.
        /// </summary>
        public static GameObject PatchFx;
        static Material black;
        public static Material Black
        {
            get
            {
                // Unity's Object truth test treats a destroyed material as missing, so it would be
                // rebuilt.
                if (black) return black;
                // Storm sprite-sheet flames when available, else procedural tongues.
                var sheet = StormFlames ? Media.Texture("Storm_4efb_amt00_0.png") : null;
                black = Fx.AlphaTex(sheet ? sheet : Tongues);
                black.SetColor("_TintColor", new Color(0f, 0f, 0f, 1f));
                // Queue 3010 sits above Rim's 3008, so body flames draw after the tendril layer.
                black.renderQueue = 3010;
                // Only this getter sets BodySheet, so it reads false until Black is first
                // accessed.
                BodySheet = sheet != null;
                return black;
            }
        }
        static Material rim;
        public static Material Rim
        {
            get
            {
                if (rim) return rim;
                var sheet = StormFlames ? Media.Texture("Storm_2efb_amt00_0.png") : null;
                rim = Fx.AlphaTex(sheet ? sheet : Tongues);
                rim.SetColor("_TintColor", new Color(0f, 0f, 0f, 0.96f));
                rim.renderQueue = 3008;
                TendrilSheet = sheet != null;
                return rim;
            }
        }
        public static bool BodySheet, TendrilSheet;
        /// <summary>
        /// Because Black and Rim cache their result, changing this later no longer swaps their
        /// textures. PatchView still reads it on every Start to pick tendril sizes, so those sizes
        /// can disagree with TendrilSheet.
        /// </summary>
        public static bool StormFlames = true;

        static Texture2D tongues;
        public static Texture2D Tongues
        {
            get
            {
                if (tongues) return tongues;
                // A 512x256 atlas split into a 4x2 grid of 128-pixel cells, one flame tongue per
                // cell.
                int W = 512, H = 256;
                tongues = new Texture2D(W, H, TextureFormat.RGBA32, true);
                var px = new Color[W * H];
                // The fixed seed draws the same eight shapes every time the texture is built.
                var r = new System.Random(11);
                for (int T = 0; T < 8; T++)
                {
                    // Tongues 0-3 fill the upper row (ty 128) and 4-7 the lower row. For example,
                    // T=5 gives tx=128, ty=0.
                    int tx = (T % 4) * 128;
                    int ty = (T < 4 ? 1 : 0) * 128;
                    float skew = (float)r.NextDouble() * 6.28f;
                    float curl = ((float)r.NextDouble() - 0.5f) * 0.5f;
                    float tipY = 0.45f + (float)r.NextDouble() * 0.3f;
                    float flare = (float)r.NextDouble();
                    for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // The pixel row drives ux, running along the flame from 0 at the base to 1
                        // at the tip. The column drives uy, running across it and centred on 0.
                        float ux = y / 127f, uy = x / 127f - 0.5f;
                        // The centreline bends quadratically by curl, plus a sine wobble that
                        // grows toward the tip.
                        float cen = curl * ux * ux + 0.06f * Mathf.Sin(ux * 9f + skew) * ux;
                        // Half-width starts near 0.36 and narrows to 0 at the tip, with a ripple.
                        // The last factor pinches the base: 0.35 at ux=0, reaching 1 by ux≈0.108.
                        float half = 0.36f * Mathf.Pow(Mathf.Clamp01(1f - ux), 1.05f) * (1f + 0.22f * Mathf.Sin(ux * 17f + skew * 2f)) * Mathf.Clamp01(ux * 6f + 0.35f);
                        float d = Mathf.Abs(uy - cen);
                        // Gives an edge ramp 0.035 wide: alpha is 0 at d=half and 1 at
                        // d=half-0.035.
                        float a = Mathf.Clamp01((half - d) / 0.035f);
                        // Only tongues whose flare exceeds 0.72 fork a side branch, and only
                        // beyond tipY.
                        if (flare > 0.72f && ux > tipY)
                        {
                            // The branch drifts from the centreline, from 0 at tipY to (flare-0.4)
                            // at the tip. For example, flare 0.9 ends 0.5 to the side.
                            float tc = cen + (flare - 0.4f) * 0.5f * (ux - tipY) / (1f - tipY) * 2f;
                            float th = half * 0.55f;
                            float td = Mathf.Abs(uy - tc);
                            // Thins the main tongue near its centre, then takes whichever of it or
                            // the branch is more opaque.
                            a = Mathf.Max(a * Mathf.Clamp01((d - th * 0.2f) / 0.04f + 0.2f), Mathf.Clamp01((th - td) / 0.03f));
                        }
                        // Fades the base: factor 0.1 at ux=0, full from ux=0.18.
                        a *= Mathf.Clamp01(ux * 5f + 0.1f);
                        px[(ty + y) * W + tx + x] = new Color(1, 1, 1, a);
                    }
                }
                tongues.SetPixels(px);
                // Passing true rebuilds the mip chain the texture was created with.
                tongues.Apply(true);
                tongues.wrapMode = TextureWrapMode.Clamp;
                return tongues;
            }
        }
        static Material scorch, flash;
        static Material Scorch
        {
            get
            {
                if (scorch) return scorch;
                // Scorch and Flash share the Soft texture and differ only in tint alpha.
                scorch = Fx.AlphaTex(Fx.Soft);
                scorch.SetColor("_TintColor", new Color(0f, 0f, 0f, 0.75f));
                return scorch;
            }
        }
        static Material Flash
        {
            get
            {
                if (flash) return flash;
                flash = Fx.AlphaTex(Fx.Soft);
                flash.SetColor("_TintColor", new Color(0f, 0f, 0f, 0.55f));
                return flash;
            }
        }
        /// <summary>
        /// Tunables read by MangekyoFlash: quad size, lifetime, height above the head bone and pull
        /// toward the camera.
        /// </summary>
        public static float FlashSize = 0.42f, FlashLife = 0.7f, FlashUp = 0.12f, FlashToCam = 0.3f;

        static Material glint;
        static Material Glint
        {
            get
            {
                if (glint) return glint;
                glint = Fx.Additive(Fx.Soft);
                glint.SetColor("_TintColor", new Color(1f, 0.06f, 0.04f, 1f));
                glint.renderQueue = 3100;
                // ZTest 8 is CompareFunction.Always, so the glint shows through geometry.
                glint.SetInt("_ZTest", 8);
                return glint;
            }
        }

        public static Material GlintMat => Glint;

        public static void EyeGlint(CharVisual v, bool streak = true)
        {
            if (!v) return;
            var head = v.Bone("head");
            if (!head) return;
            Vector3 fwd = v.transform.forward;
            fwd.y = 0;
            // Flattened facing direction; falls back to world forward when its horizontal length
            // is 0.1 or less.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 at = head.position + Vector3.up * 0.07f + fwd * 0.3f;
            // The long thin streak is optional; the second, smaller quad is emitted either way.
            if (streak) ItachiFx.Quad(Glint, at, 0.9f, 0.3f, 0f, 1.25f, 0f, new Vector2(1f, 0.07f), 1.5f);
            ItachiFx.Quad(Glint, at, 0.22f, 0.26f, 45f, 1.1f, 0f, null, 1.4f);
        }

        static Material mgkFlash, mgkGlow;
        /// <summary>Brief spinning Mangekyo flash above the head.</summary>
        public static void MangekyoFlash(CharVisual v)
        {
            if (!v) return;
            var head = v.Bone("head");
            if (!head) return;
            // Both materials are created together, so checking mgkFlash alone covers mgkGlow.
            if (!mgkFlash)
            {
                mgkFlash = NightFx.Unlit(NightFx.Mangekyo, 3008, false);
                mgkFlash.SetInt("_ZTest", 8);
                mgkGlow = Fx.Additive(Fx.Soft);
                mgkGlow.SetColor("_TintColor", new Color(1f, 0.05f, 0.04f, 0.8f));
                mgkGlow.renderQueue = 3007;
                mgkGlow.SetInt("_ZTest", 8);
            }
            Vector3 at = head.position + Vector3.up * FlashUp;
            var cam = Fx.Cam();
            // Pulls the flash FlashToCam toward the camera so it sits in front of the head from
            // the viewer's side. Without a camera it stays directly above.
            if (cam) at += (cam.transform.position - at).normalized * FlashToCam;
            ItachiFx.Quad(mgkGlow, at, FlashSize * 1.9f, FlashLife * 1.1f, 0f, 1.3f, 0f, null, 1.4f);
            // The glow underneath is 1.9 times wider and lives 1.1 times longer than the spinning
            // flash.
            ItachiFx.Quad(mgkFlash, at, FlashSize, FlashLife, 0f, 1.35f, -220f, null, 1.6f);
        }

        /// <summary>
        /// Lives on a child of the head bone made by EyeHold, builds its two quads on its first
        /// LateUpdate, and destroys itself once the visual is gone or life has elapsed.
        /// </summary>
        sealed class EyeGlowFx : MonoBehaviour
        {
            public CharVisual v;
            public float t0, life;
            /// <summary>
            /// Static, so changing Size or Alpha affects every active glow.
            /// </summary>
            public static float Size = 0.075f, Alpha = 0.9f;
            Transform l, r, ul, dl, ur, dr;
            Renderer rl, rr;
            MaterialPropertyBlock mpb;
            static Material mat;
            static Material Mat
            {
                get
                {
                    if (!mat)
                    {
                        mat = Fx.Additive(Fx.Soft);
                        mat.SetColor("_TintColor", new Color(1f, 0.05f, 0.03f, 1f));
                        mat.renderQueue = 3050;
                    }
                    return mat;
                }
            }
            void LateUpdate()
            {
                if (!v) { Destroy(gameObject); return; }
                float age = Time.time - t0;
                if (age > life) { Destroy(gameObject); return; }
                if (!l)
                {
                    ul = v.Bone("eyeup_l");
                    dl = v.Bone("eyedown_l");
                    ur = v.Bone("eyeup_r");
                    dr = v.Bone("eyedown_r");
                    var gl = Fx.Quad(transform, Mat, "eyeL");
                    var gr = Fx.Quad(transform, Mat, "eyeR");
                    l = gl.transform;
                    r = gr.transform;
                    rl = gl.GetComponent<Renderer>();
                    rr = gr.GetComponent<Renderer>();
                    mpb = new MaterialPropertyBlock();
                }
                // Parent is the head bone EyeHold attached this object to.
                var b = transform.parent;
                Vector3 fwd = v.transform.forward;
                fwd.y = 0;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                Vector3 rt = Vector3.Cross(Vector3.up, fwd);
                const float depth = 0.08f, sep = 0.032f, up = 0.12f;
                // Uses the midpoint of the lid bones when both exist. Otherwise it estimates the
                // eye from the head position, offset up, forward and sideways by sep.
                Vector3 le = ul && dl ? (ul.position + dl.position) * 0.5f : b.position + Vector3.up * up - rt * sep + fwd * depth;
                Vector3 re = ur && dr ? (ur.position + dr.position) * 0.5f : b.position + Vector3.up * up + rt * sep + fwd * depth;
                var cam = Fx.Cam();
                // Billboards toward the camera; with no camera, orientation comes from the
                // character's facing.
                Quaternion face = cam ? cam.transform.rotation : Quaternion.LookRotation(-fwd);
                Vector3 outward = (le + re) * 0.5f - b.position;
                outward.y = 0;
                // Pushes both quads 0.035 horizontally away from the head centre; falls back to
                // fwd when the offset is negligible.
                outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : fwd;
                l.SetPositionAndRotation(le + outward * 0.035f, face);
                r.SetPositionAndRotation(re + outward * 0.035f, face);
                // Fades in over 0.12 s and out over the last 0.35 s. With life 1, age 0.06 gives
                // 0.5 and age 0.8 gives about 0.57.
                float on = Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((life - age) / 0.35f);
                // The sine flicker swings the result between 0.6 and 1.0 of Alpha·on.
                float alpha = Alpha * on * (0.8f + 0.2f * Mathf.Sin(age * 9f));
                // Dividing by the parent's x scale keeps the world size at Size whatever the
                // bone's scale.
                l.localScale = r.localScale = Vector3.one * Size / Mathf.Max(0.001f, transform.lossyScale.x);
                // A property block varies alpha per renderer without touching the shared material.
                mpb.SetColor("_TintColor", new Color(1f, 0.05f, 0.03f, alpha));
                rl.SetPropertyBlock(mpb);
                rr.SetPropertyBlock(mpb);
            }
        }

        public static void EyeHold(CharVisual v, float seconds)
        {
            if (!v) return;
            var head = v.Bone("head");
            if (!head) return;
            // An existing glow is destroyed first, so calls replace and restart rather than stack.
            var glow = head.GetComponentInChildren<EyeGlowFx>();
            if (glow) UnityEngine.Object.Destroy(glow.gameObject);
            var go = new GameObject("ItachiEyeGlow");
            go.transform.SetParent(head, false);
            var e = go.AddComponent<EyeGlowFx>();
            e.v = v;
            e.t0 = Time.time;
            e.life = seconds;
        }

        static ParticleSystem tburst;
        /// <summary>Shared tendril burst used by ignition.</summary>
        static ParticleSystem TendrilBurst
        {
            get
            {
                if (tburst) return tburst;
                // A single unparented system is reused by every ignition and moved to each burst
                // point.
                tburst = BlackFlames.MakeSystem(null, Rim, 120, true, true);
                var m = tburst.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
                return tburst;
            }
        }

        static ParticleSystem burst;
        static ParticleSystem Burst
        {
            get
            {
                if (burst) return burst;
                burst = BlackFlames.MakeSystem(null, Black, 160, true);
                var m = burst.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                return burst;
            }
        }

        sealed class PatchView : MonoBehaviour
        {
            float fadeAt;
            float a0;
            List<Renderer> scorches;
            MaterialPropertyBlock mpb;

            void Start()
            {
                var effect = GetComponent<EffectComponent>();
                var data = effect ? effect.effectData : null;
                // Without effect data the object is destroyed at once and scorches stays null.
                if (data == null) { Destroy(gameObject); return; }
                transform.position = data.origin;
                // Radius and lifetime are floored at 0.5.
                float r = Mathf.Max(0.5f, data.scale);
                float life = Mathf.Max(0.5f, data.genericFloat);
                var made = new List<Renderer>();
                for (int i = 0; i < 8; i++)
                {
                    // i=0 is the centre. The other seven sit 51.4° apart, roughly one lap, each
                    // jittered up to 20° and placed at 45-80% of the radius.
                    float ang = i * 51.4f + UnityEngine.Random.value * 20f;
                    float rr = i == 0 ? 0f : r * UnityEngine.Random.Range(0.45f, 0.8f);
                    Vector3 at = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * rr;
                    // Casts from 1.5 above down 3.5, so it finds ground from 1.5 above to 2 below
                    // the point. A miss simply skips that decal.
                    if (Physics.Raycast(data.origin + at + Vector3.up * 1.5f, Vector3.down, out var hit, 3.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        var go = Fx.Quad(transform, Scorch, "scorch");
                        // Lifted 0.06 along the normal to keep it off the surface, then aligned to
                        // the normal with a random spin.
                        go.transform.position = hit.point + hit.normal * 0.06f;
                        go.transform.rotation = Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f);
                        // The centre decal spans 1.35r; the others span 0.8-1.05r.
                        go.transform.localScale = Vector3.one * (i == 0 ? r * 1.35f : r * UnityEngine.Random.Range(0.8f, 1.05f));
                        made.Add(go.GetComponent<Renderer>());
                    }
                }
                // body Black Flames erupt across a circle
                var ps = BlackFlames.MakeSystem(transform, Black, 220, false);
                var sn = ps.shape;
                sn.shapeType = ParticleSystemShapeType.Circle;
                sn.radius = r * 0.9f;
                sn.rotation = new Vector3(-90f, 0f, 0f);
                sn.position = Vector3.up * 0.1f;
                var em = ps.emission;
                // Rate is 22r² clamped to 40-220. For example, r=2 gives 88, r=0.5 gives 40 and
                // r=3.2 gives 220.
                em.rateOverTime = Mathf.Clamp(r * r * 22f, 40f, 220f);
                var mn = ps.main;
                // Non-looping with duration life, so emission stops after life seconds.
                mn.duration = life;
                mn.loop = false;
                mn.startSize3D = true;
                mn.startSizeX = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
                mn.startSizeY = new ParticleSystem.MinMaxCurve(0.55f, 1.2f);
                mn.startSizeZ = 1f;
                ps.Play();
                // tendril layer
                var tens = BlackFlames.MakeSystem(transform, Rim, 120, false);
                sn = tens.shape;
                sn.shapeType = ParticleSystemShapeType.Circle;
                sn.radius = r;
                sn.rotation = new Vector3(-90f, 0f, 0f);
                em = tens.emission;
                em.rateOverTime = Mathf.Clamp(r * r * 4f, 12f, 60f);
                mn = tens.main;
                mn.duration = life;
                mn.loop = false;
                mn.startSize3D = true;
                if (StormFlames)
                {
                    // narrow, tall tongues
                    mn.startSizeX = new ParticleSystem.MinMaxCurve(0.2f, 0.38f);
                    mn.startSizeY = new ParticleSystem.MinMaxCurve(1.3f, 2.4f);
                    // Replaces the rate set above with 8r² clamped to 18-90; r=2 gives 32.
                    em.rateOverTime = Mathf.Clamp(r * r * 8f, 18f, 90f);
                }
                else
                {
                    mn.startSizeX = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                    mn.startSizeY = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
                }
                mn.startSizeZ = 1f;
                tens.Play();
                Snd.Sfx("AmaBurn", gameObject);
                // Destroys the object 1.2 s after emission ends, covering the 1.1 s scorch fade.
                Destroy(gameObject, life + 1.2f);
                fadeAt = Time.time + life;
                scorches = made;
                // The block's starting alpha of 0.5 overrides the material's 0.75 on every decal.
                a0 = 0.5f;
            }

            void LateUpdate()
            {
                // scorches stays null when Start bailed out, so nothing is faded then.
                if (scorches == null) return;
                if (mpb == null) mpb = new MaterialPropertyBlock();
                // Holds at a0 until fadeAt, then drops linearly to 0 over 1.1 s. For example, 0.55
                // s after fadeAt gives 0.25.
                float t = a0 * Mathf.Clamp01(1f - (Time.time - fadeAt) / 1.1f);
                mpb.SetColor("_TintColor", new Color(0f, 0f, 0f, t));
                foreach (var r in scorches)
                    if (r) r.SetPropertyBlock(mpb);
            }
        }

        public static void Prepare()
        {
            // Registers the patch prefab with PatchView attached and installs BlackFlames.
            PatchFx = Fx.MakeEffect("ItachiAmaterasuPatch", go => go.AddComponent<PatchView>());
            BlackFlames.Install();
        }

        /// <summary>
        /// Falls back to the object's position, or to the origin when go is null, if there is no
        /// body.
        /// </summary>
        public static Vector3 Centre(GameObject go)
        {
            var hc = go ? go.GetComponent<HealthComponent>() : null;
            var body = hc ? hc.body : null;
            if (!body) return go ? go.transform.position : Vector3.zero;
            return Eph.Centre(body);
        }

        public static void Ignition(Vector3 at, GameObject victim, int seed)
        {
            var hc = victim ? victim.GetComponent<HealthComponent>() : null;
            // flash, then flames and tendrils scaled by the victim's size
            float s = hc && hc.body ? Eph.Size(hc.body) : 1.2f;
            ItachiFx.Quad(Flash, at, s * 0.6f, 0.12f, 0f, 1.4f, 0f, null, 2f);
            var ps = Burst;
            ps.transform.position = at;
            var shape = ps.shape;
            shape.radius = Mathf.Clamp(s * 0.45f, 0.3f, 2.5f);
            var ep = new ParticleSystem.EmitParams();
            // The count is 18s clamped to 14-60: s=1.2 emits 21, and s=4 caps at 60.
            int n = Mathf.Clamp((int)(18f * s), 14, 60);
            for (int i = 0; i < n; i++)
            {
                ep.position = at + Random.insideUnitSphere * s * 0.5f;
                // A random outward scatter plus a fixed 1.4 upward drift.
                ep.velocity = Random.onUnitSphere * 1.1f * s + Vector3.up * 1.4f;
                // Flames are 0.55 as wide as tall and scaled 45-80% of s.
                ep.startSize3D = new Vector3(0.55f, 1f, 1f) * s * Random.Range(0.45f, 0.8f);
                ps.Emit(ep, 1);
            }
            var ts = TendrilBurst;
            ts.transform.position = at;
            // Tendrils number 8s clamped to 6-30; s=1.2 gives 9.
            int tn = Mathf.Clamp((int)(8f * s), 6, 30);
            for (int i = 0; i < tn; i++)
            {
                // Spawns mostly below the hit point, from 0.6s under to 0.1s over.
                ep.position = at + new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.6f, 0.1f), Random.Range(-0.5f, 0.5f)) * s;
                // Rise speed grows with √s, so large victims don't launch tendrils proportionally
                // faster.
                ep.velocity = Vector3.up * Random.Range(2f, 3.5f) * Mathf.Sqrt(s);
                float tall = s * Random.Range(1.1f, 1.7f);
                // Each tendril is five times taller than wide.
                ep.startSize3D = new Vector3(tall * 0.2f, tall, 1f);
                ts.Emit(ep, 1);
            }
        }
    }
}
