/*
 * Builds the finale's visual assets on demand and hands them out from static caches: procedural
 * textures (grain, mist, streaks, red sky, floor ripples, halo, rope, a crimson recolour of the
 * moon picture), meshes (katana, cross, night sphere, moon shards) and materials. Most getters
 * build once from a fixed random seed and return the stored object afterwards, so results match on
 * every run and every call. The blend materials from Invert, Gain and Power combine with what is
 * already in the frame buffer, and the Set* helpers retune them later through _TintColor or
 * _DstBlend, while the Q* constants set the order in which they draw. NegOf and GrayOf turn scene
 * textures into small readable grey copies cached by instance ID, and Negative and GrayCopy wire
 * those copies into new materials. SphereNormals and ShardDir stay null until Sphere and
 * MoonShards are first read.
 */
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ItachiMod
{
    /// <summary>
    /// Geometry + materials for the finale: procedural meshes and textures, plus negative and grey
    /// copies of scene materials.
    /// </summary>
    public static class NightFx
    {
        // --- render-queue plan ---
        public const int QGainVictim = 2969;
        /// <summary>
        /// Each victim pass sits after the gain pass at QGainVictim, and lower queues draw first,
        /// so on the same object the multiply runs before the inversion.
        /// </summary>
        public const int QInvertVictim = 2970;
        public const int QBubble = 2975;
        public const int QDome = 2980;
        public const int QHalo = 2982;
        public const int QFloor = 2985;
        public const int QMist = 2986;
        public const int QMoonGlow = 2988;
        public const int QMoon = 2990;
        public const int QStreak = 2991;
        /// <summary>
        /// QVictim (2996) draws after QRope (2994) even though it is listed first; order follows
        /// the values, not the listing.
        /// </summary>
        public const int QVictim = 2996;
        public const int QRope = 2994;
        /// <summary>
        /// QFx equals the engine's standard Transparent queue of 3000, and every other Q value is
        /// below it, so all these layers draw before effects at that queue.
        /// </summary>
        public const int QFx = 3000;

        // ============================================================================================ KATANA
        public const float KatanaLength = 0.86f;
        /// <summary>
        /// The grip ring built in Katana spans z = -.274 to -.014, that is .26 behind the guard,
        /// while the blade runs from z = 0 to KatanaLength.
        /// </summary>
        public const float KatanaGrip = 0.26f;
        static Mesh katana;
        static Material bladeMat, fitMat;

        public static Material Unlit(Texture tex, int queue, bool additive = false, int cull = 0)
        {
            // cull 0 = two-sided, 1 = front, 2 = back - the game's _Cull semantics
            var m = Fx.Transparent(additive);
            // A null texture falls back to the plain white texture, so the material always has
            // something to sample.
            m.mainTexture = tex != null ? tex : Texture2D.whiteTexture;
            m.renderQueue = queue;
            m.SetInt("_Cull", cull);
            return m;
        }

        // 0 = keep the shader's vertex colour, 1 = strip it, 2 = force it on
        public static int VColMode = 1;

        /// <summary>
        /// Only Invert, Gain and Power call this, and they read VColMode once at creation, so
        /// changing the mode later leaves materials already made as they are. Any value other than
        /// 1 or 2 changes nothing, and mode 2 turns on colour but leaves the alpha keyword as the
        /// shader had it. Properties are written only where the shader has them.
        /// </summary>
        static void ApplyVertexColourMode(Material m)
        {
            if (VColMode == 1)
            {
                m.DisableKeyword("VERTEXCOLOR");
                m.DisableKeyword("VERTEXALPHA");
                if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 0f);
                if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", 0f);
            }
            else if (VColMode == 2)
            {
                m.EnableKeyword("VERTEXCOLOR");
                if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f);
            }
        }

        // lerps the destination toward its inverse by the tint
        public static Material Invert(int queue, int cull)
        {
            // Source factor one-minus-destination and destination factor one-minus-source give
            // s(1-d) + d(1-s) = d + s(1-2d): s = 0 keeps d, s = 1 gives 1-d, and s = .5 gives .5
            // whatever d was. The tint starts black with alpha 1, and SetInvert raises it.
            var m = Fx.Transparent();
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusDstColor);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcColor);
            m.renderQueue = queue;
            m.SetInt("_Cull", cull);
            m.SetColor("_TintColor", new Color(0f, 0f, 0f, 1f));
            ApplyVertexColourMode(m);
            return m;
        }

        public static void SetInvert(Material m, float k)
        {
            // k is clamped to 0..1 before Tsk.InvertGain scales it, so k = 2 acts like k = 1; the
            // product itself is not clamped. All three channels get the same value.
            float v = Mathf.Clamp01(k) * Tsk.InvertGain;
            m.SetColor("_TintColor", new Color(v, v, v, 1f));
        }

        // per-channel variant: green and blue scaled by gk / bk
        public static void SetInvert(Material m, float k, float gk, float bk)
        {
            float v = Mathf.Clamp01(k) * Tsk.InvertGain;
            // With gk = bk = 1 this matches the two-argument overload; gk = .5 halves only the
            // green part of the inversion.
            m.SetColor("_TintColor", new Color(v, v * gk, v * bk, 1f));
        }

        // multiplies the destination by the tint
        public static Material Gain(int queue, int cull)
        {
            // Source factor DstColor and destination factor Zero give s·d, a multiply of what is
            // already drawn; the starting .5 grey stays until SetGain replaces it.
            var m = Fx.Transparent();
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.DstColor);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            m.renderQueue = queue;
            m.SetInt("_Cull", cull);
            m.SetColor("_TintColor", new Color(.5f, .5f, .5f, 1));
            ApplyVertexColourMode(m);
            return m;
        }

        // squares the destination; SetPower(false) turns the pass into a no-op
        public static Material Power(int queue, int cull)
        {
            // Zero·s + d·d = d², so .5 becomes .25 and 1 stays 1. The source colour drops out,
            // which is why no tint is set here.
            var m = Fx.Transparent();
            m.mainTexture = Texture2D.whiteTexture;
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.DstColor);
            m.renderQueue = queue;
            m.SetInt("_Cull", cull);
            ApplyVertexColourMode(m);
            return m;
        }

        public static void SetPower(Material m, bool on)
        {
            // With One as the destination factor the result is Zero·s + d = d, so the pass still
            // draws but leaves the frame unchanged.
            m.SetInt("_DstBlend", (int)(on ? UnityEngine.Rendering.BlendMode.DstColor : UnityEngine.Rendering.BlendMode.One));
        }

        public static void SetGain(Material m, float gain, Color balance)
        {
            // A negative gain is clamped to 0, giving a black tint. The balance, such as the one
            // WhiteBalance returns, scales each channel separately after Tsk.InvertGain.
            float g = Mathf.Max(0f, gain) * Tsk.InvertGain;
            m.SetColor("_TintColor", new Color(g * balance.r, g * balance.g, g * balance.b, 1f));
        }

        // grey balance of the background lighting (ambient plus the strongest directional light);
        // each channel's correction is capped to .4 .. 2.5
        public static Color WhiteBalance(out float mean)
        {
            Color col;
            // All cases work in linear space. Trilight weights the equator twice, as (sky +
            // 2·equator + ground) / 4, Flat uses the single ambient colour, and every other mode
            // samples the ambient probe.
            switch (RenderSettings.ambientMode)
            {
                case UnityEngine.Rendering.AmbientMode.Trilight:
                    col = (RenderSettings.ambientSkyColor.linear + RenderSettings.ambientEquatorColor.linear * 2f
                        + RenderSettings.ambientGroundColor.linear) * 0.25f;
                    break;
                case UnityEngine.Rendering.AmbientMode.Flat:
                    col = RenderSettings.ambientLight.linear;
                    break;
                default:
                    // Five directions are sampled: up counts twice and the four horizontal ones
                    // once each, then the sum is divided by 6. Straight down is not sampled.
                    var dirs = new[] { Vector3.up, Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
                    var samples = new Color[5];
                    RenderSettings.ambientProbe.Evaluate(dirs, samples);
                    col = (samples[0] * 2f + samples[1] + samples[2] + samples[3] + samples[4]) / 6f;
                    break;
            }
            // When RenderSettings has no sun, every loaded Light is scanned and the brightest
            // enabled directional one stands in. If none has intensity above 0, sun stays null and
            // adds nothing.
            var sun = RenderSettings.sun;
            if (!sun)
            {
                float best = 0f;
                foreach (var l in Object.FindObjectsOfType<Light>())
                    if (l && l.enabled && l.type == LightType.Directional && l.intensity > best) { best = l.intensity; sun = l; }
            }
            // The sun adds its linear colour at half its intensity.
            col = col + (sun ? sun.color.linear * (sun.intensity * .5f) : Color.black);
            mean = (col.r + col.g + col.b) / 3f;
            // Near-black lighting returns white, meaning no correction, while mean still reports
            // the tiny value.
            if (mean < 1e-4f) return Color.white;
            // Each channel's factor is mean / channel. For col = (.6, .3, .3), mean = .4, giving
            // (.67, 1.33, 1.33). A zero channel hits the 1e-4 floor and clamps to 2.5.
            return new Color(Mathf.Clamp(mean / Mathf.Max(1e-4f, col.r), .4f, 2.5f),
                             Mathf.Clamp(mean / Mathf.Max(1e-4f, col.g), .4f, 2.5f),
                             Mathf.Clamp(mean / Mathf.Max(1e-4f, col.b), .4f, 2.5f), 1f);
        }

        // ============================================================================================ GRAIN
        static Texture2D grain;
        public static Texture2D Grain
        {
            get
            {
                // Built once and cached; seed 23 gives the same pattern every run.
                if (grain != null) return grain;
                grain = new Texture2D(64, 256, TextureFormat.RGBA32, true);
                var px = new Color[64 * 256]; var rnd = new System.Random(23);
                // p holds one random brightness per column, so the texture reads as vertical
                // fibres.
                var p = new float[64]; for (int x = 0; x < 64; x++) p[x] = (float)rnd.NextDouble();
                // Five random columns are marked; if the same column is drawn twice, fewer than
                // five end up marked.
                var rust = new float[64]; for (int r = 0; r < 5; r++) rust[rnd.Next(64)] = 1f;
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // rib is a slow vertical wave, phase-shifted per column, that darkens c by
                        // up to .1, so c ranges from .72 to 1.
                        float rib = Mathf.Sin(y * 0.045f + p[x] * 6f) * .5f + .5f;
                        // The column sampled sways by up to two pixels as y changes; adding 64
                        // keeps the index positive before the modulo.
                        int rx = (x + (int)(Mathf.Sin(y * 0.02f) * 2f) + 64) % 64;
                        float c = .82f + .18f * p[rx] - .1f * rib;
                        // Marked columns go dark (.28) for 70 rows out of every 97, offset per
                        // column by rx·7, which leaves 27-row gaps.
                        float v = rust[rx] > 0 && (y + rx * 7) % 97 < 70 ? .28f : c;
                        px[y * 64 + x] = new Color(v, v, v * 1.02f, 1f);
                    }
                grain.SetPixels(px); grain.Apply(true);
                grain.wrapMode = TextureWrapMode.Repeat;
                return grain;
            }
        }

        public static Mesh Katana
        {
            get
            {
                if (katana != null) return katana;
                // Blade segments go to submesh 0 and the guard and grip to submesh 1, matching the
                // order of KatanaMats.
                var b = new MeshBuilder();
                // blade cross-section at station u (0 = grip end, 1 = tip)
                Vector3[] Section(float u)
                {
                    // The section keeps full width up to u = .88. Over the last .12, half-height
                    // shrinks to 0 and thickness to 15%; for example, u = .94 gives half = .028
                    // and th ≈ .008.
                    float z = u * KatanaLength, half = .056f * (u < .88f ? 1f : Mathf.Lerp(1f, 0f, (u - .88f) / .12f));
                    float th = .014f * (u < .88f ? 1f : Mathf.Lerp(1f, 0.15f, (u - .88f) / .12f));
                    // cy lifts the back of the blade with u², from .028 at the guard to .05 at the
                    // tip, which gives the blade its curve.
                    float cy = .022f * u * u + .028f;
                    // Five points: two across the back at cy, two shoulders 38% of the way down,
                    // and the cutting edge at cy - half.
                    return new[] { new Vector3(-th * .5f, cy, z), new Vector3(th * .5f, cy, z),
                                   new Vector3(th * .62f, cy - half * .38f, z), new Vector3(0, cy - half, z),
                                   new Vector3(-th * .62f, cy - half * .38f, z) };
                }
                const int N = 12;
                for (int i = 0; i < N; i++)
                {
                    // Twelve segments, each joining two sections with five side quads.
                    float u0 = i / (float)N, u1 = (i + 1f) / N;
                    var a0 = Section(u0); var a1 = Section(u1);
                    // inside sits .0224 below the back at the segment's middle, between the
                    // shoulders and the edge, so Quad turns each face's normal away from it.
                    var inside = new Vector3(0f, .022f * u0 * u0 + .028f - .0224f,
                                             (u0 + u1) * .5f * KatanaLength);
                    for (int k = 0; k < 5; k++)
                    {
                        int next = (k + 1) % 5;
                        // UV u runs along the blade, and v steps around the five faces in fifths.
                        b.Quad(a0[k], a0[next], a1[next], a1[k], inside, 0, new Vector2(u0, k / 5f), new Vector2(u0, next / 5f),
                               new Vector2(u1, next / 5f), new Vector2(u1, k / 5f));
                    }
                }
                // closed elliptic prism along z, on the fitting submesh
                void Ring(float z0, float z1, float rx, float ry, float cy, int sides)
                {
                    // ca and cb are the axis points at each end and serve as the cap centres.
                    var ca = new Vector3(0, cy, z0); var cb = new Vector3(0, cy, z1);
                    var axisMid = (ca + cb) * .5f;
                    for (int k = 0; k < sides; k++)
                    {
                        float t0 = k * Mathf.PI * 2f / sides, t1 = (k + 1) * Mathf.PI * 2f / sides;
                        var p0 = new Vector3(Mathf.Cos(t0) * rx, cy + Mathf.Sin(t0) * ry, 0f);
                        var p1 = new Vector3(Mathf.Cos(t1) * rx, cy + Mathf.Sin(t1) * ry, 0f);
                        // Side facet with its normal pushed out from the axis midpoint; each facet
                        // gets its own 0..1 UV square.
                        b.Quad(p0 + Vector3.forward * z0, p1 + Vector3.forward * z0, p1 + Vector3.forward * z1, p0 + Vector3.forward * z1, axisMid, 1, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
                        // Cap triangles are built as quads whose first and last corners are both
                        // the cap centre, so the second triangle has no area. The inside point
                        // moves one unit along z toward the other end, so the z0 cap faces -z and
                        // the z1 cap faces +z.
                        b.Quad(ca, p0 + Vector3.forward * z0, p1 + Vector3.forward * z0, ca, axisMid + Vector3.forward, 1, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                        b.Quad(cb, p0 + Vector3.forward * z1, p1 + Vector3.forward * z1, cb, axisMid - Vector3.forward, 1, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                    }
                }
                // guard, then grip
                Ring(-.014f, 0f, .05f, .056f, 0f, 10);
                // The guard spans z -.014..0 with radii .05 × .056 on 10 sides, and the grip runs
                // from -.274 up to the guard on 8 sides. Both are centred at y = 0, below the
                // blade's back at .028.
                Ring(-.274f, -.014f, .016f, .021f, 0f, 8);
                // Two submeshes, matching the two index lists the builder filled.
                katana = b.Build("ItachiKatana", 2);
                return katana;
            }
        }

        public static Material[] KatanaMats
        {
            get
            {
                // Only bladeMat is tested, since both materials are made together. Each call
                // returns a new array holding the same two shared materials, so changing either
                // material changes every katana that uses them.
                if (bladeMat != null) return new[] { bladeMat, fitMat };
                bladeMat = Lit(new Color(.8f, .82f, .9f), null, .8f); // polished steel
                Glow(bladeMat, new Color(1f, .93f, .93f), Tsk.BladeGlow);
                fitMat = Lit(new Color(.05f, .04f, .05f), null, .2f);
                return new[] { bladeMat, fitMat };
            }
        }

        /// <summary>
        /// Not cached: each call builds a new mesh. The post runs from y = 0 to postH, sec wide on
        /// x and .84·sec deep. The beam is centred at beamY, beamW long, .92·sec high and .8·sec
        /// deep. Both boxes go on submesh 0, with UVs at half a unit per world unit.
        /// </summary>
        public static Mesh CrossMesh(float postH, float beamW, float beamY, float sec)
        {
            var b = new MeshBuilder();
            b.Box(new Vector3(0, postH * .5f, 0), new Vector3(sec * .5f, postH * .5f, sec * .42f), 0, .5f);
            b.Box(new Vector3(0, beamY, 0), new Vector3(beamW * .5f, sec * .46f, sec * .4f), 0, .5f);
            return b.Build("ItachiCross", 1);
        }

        // ============================================================================================ MATERIALS
        static Shader lit;
        static Texture2D mistTex, streakTex;
        public static Material Lit(Color c, Texture tex = null, float spec = .08f)
        {
            // The shader is looked up once and kept in lit, but each call still makes a new
            // material.
            if (!lit) lit = Shader.Find("Hopoo Games/Deferred/Standard");
            var m = new Material(lit);
            m.color = c;
            if (tex != null) m.mainTexture = tex;
            // Cull off so both faces render. Dither is turned on and fade set to 1, each only
            // where the shader has the property.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", spec);
            m.EnableKeyword("DITHER"); if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            return m;
        }

        /// <summary>Sets the emission colour and power where the shader has them.</summary>
        public static void Glow(Material m, Color c, float power)
        {
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", c);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", power);
        }

        public static Texture2D MistTex
        {
            get
            {
                if (mistTex != null) return mistTex;
                mistTex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
                var px = new Color[128 * 128]; var rnd = new System.Random(19);
                // value noise stitched from a 9x9 lattice (low enough to read as wisps, not stipple)
                var v = new float[10, 10];
                for (int i = 0; i <= 9; i++)
                    for (int j = 0; j <= 9; j++) v[i, j] = (float)rnd.NextDouble();
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // gx runs 0..9 across the texture. i is capped at 8, so the last column
                        // (gx = 9) still finds i + 1 = 9 in the 10×10 lattice, with fx =
                        // Smooth(1).
                        float gx = x / 127f * 9f, gy = y / 127f * 9f;
                        int i = Mathf.Min(8, (int)gx), j = Mathf.Min(8, (int)gy);
                        float fx = Tsk.Smooth(gx - i), fy = Tsk.Smooth(gy - j);
                        float n = Mathf.Lerp(Mathf.Lerp(v[i, j], v[i + 1, j], fx), Mathf.Lerp(v[i, j + 1], v[i + 1, j + 1], fx), fy);
                        // soft disc so the edges do not show as a square
                        float cx = (x - 63.5f) / 63.5f, cy = (y - 63.5f) / 63.5f;
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        // The disc weight rises from the rim (r = 1) inward over .16 of the
                        // radius. The noise scales it between .72 and 1, so wisps only thin the
                        // mist and never clear it.
                        float s = Tsk.Smooth((1f - r) / .16f) * (.72f + .28f * n);
                        // The colour stays white and only alpha carries the shape.
                        px[y * 128 + x] = new Color(1f, 1f, 1f, s);
                    }
                mistTex.SetPixels(px); mistTex.Apply(true);
                mistTex.wrapMode = TextureWrapMode.Clamp;
                return mistTex;
            }
        }
        /// <summary>Horizontal scratch streaks, dark ink on clear.</summary>
        public static Texture2D StreakTex
        {
            get
            {
                if (streakTex != null) return streakTex;
                streakTex = new Texture2D(256, 64, TextureFormat.RGBA32, true);
                var px = new Color[256 * 64]; var rnd = new System.Random(41);
                var ph = new float[64]; var gp = new float[64];
                for (int i = 0; i < 64; i++) { gp[i] = (float)rnd.NextDouble(); ph[i] = (float)rnd.NextDouble() * 6.28f; }
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        float u = x / 255f, v = y / 63f;
                        // band is the first row of its six-row group (y = 13 gives 12), so gp and
                        // ph are read only at multiples of 6 and every row of a streak shares
                        // their values. The top group, rows 60..63, has only four rows.
                        int band = y / 6 * 6; // six rows per streak
                        // Bands with gp below about .32 are off entirely, and gp above about .91
                        // gives full strength.
                        float on = Mathf.Clamp01(gp[band] * 1.7f - .55f);
                        // dash is one half sine across the width, peaking near the middle. ph
                        // shifts it, and the gp of the group three rows further on thins it.
                        float dash = Mathf.Clamp01(Mathf.Sin(u * Mathf.PI + Mathf.Sin(ph[band]) * .5f) * 1.5f - .35f - gp[(band + 3) % 64] * .35f);
                        // edge peaks about 2.5 rows into the band and falls off toward its
                        // borders. The last factor in a fades streaks near the top and bottom of
                        // the texture.
                        float edge = 1f - Mathf.Abs((y - band) / 6f * 2f - .83f);
                        float a = on * dash * Mathf.Clamp01(edge * 1.6f) * Mathf.Clamp01(Mathf.Sin(v * Mathf.PI) * 2.2f);
                        // Near-black ink; alpha is boosted by 1.4 and clamped.
                        px[y * 256 + x] = new Color(.015f, 0f, .004f, Mathf.Clamp01(a * 1.4f));
                    }
                streakTex.SetPixels(px); streakTex.Apply(true);
                streakTex.wrapMode = TextureWrapMode.Clamp;
                return streakTex;
            }
        }

        // ============================================================================================ SPHERES
        static Mesh sphere;
        static Texture2D sky;
        /// <summary>Red night sky: bright core at the horizon fading to near black, with dark noise wisps.</summary>
        public static Texture2D Sky
        {
            get
            {
                if (sky != null) return sky;
                sky = new Texture2D(512, 256, TextureFormat.RGBA32, true);
                var px = new Color[512 * 256];
                const int gx = 24, gy = 20, gx2 = 48, gy2 = 40;
                // Both lattices carry one extra row (gy + 1) for the upper neighbour but no extra
                // column, since the noise wraps horizontally.
                var coarse = new float[gx * (gy + 1)];
                var fine = new float[gx2 * (gy2 + 1)];
                var rnd = new System.Random(11);
                for (int i = 0; i < gx; i++)
                    for (int j = 0; j <= gy; j++) coarse[i * (gy + 1) + j] = (float)rnd.NextDouble();
                for (int i = 0; i < gx2; i++)
                    for (int j = 0; j <= gy2; j++) fine[i * (gy2 + 1) + j] = (float)rnd.NextDouble();
                Color core = new Color(.62f, .035f, .04f), deep = new Color(.3f, .008f, .022f),
                      abyss = new Color(.035f, 0f, .01f), scrim = new Color(.012f, 0f, .004f);
                float Noise(float u, float v)
                {
                    // v is clamped just below 1, so j + 1 never passes gy. u is not clamped; i %=
                    // gx and i1 = (i + 1) % gx wrap the last cell back to the first, so the sky
                    // tiles seamlessly around the sphere.
                    float x = u * gx, y = Mathf.Clamp(v, 0f, .9999f) * gy;
                    int i = (int)x, j = (int)y; float fx = Tsk.Smooth(x - i), fy = Tsk.Smooth(y - j);
                    i %= gx; int i1 = (i + 1) % gx;
                    return Mathf.Lerp(Mathf.Lerp(coarse[i * (gy + 1) + j], coarse[i1 * (gy + 1) + j], fx),
                                      Mathf.Lerp(coarse[i * (gy + 1) + j + 1], coarse[i1 * (gy + 1) + j + 1], fx), fy);
                }
                float Noise2(float u, float v)
                {
                    float x = u * gx2, y = Mathf.Clamp(v, 0f, .9999f) * gy2;
                    int i = (int)x, j = (int)y; float fx = Tsk.Smooth(x - i), fy = Tsk.Smooth(y - j);
                    i %= gx2; int i1 = (i + 1) % gx2;
                    return Mathf.Lerp(Mathf.Lerp(fine[i * (gy2 + 1) + j], fine[i1 * (gy2 + 1) + j], fx),
                                      Mathf.Lerp(fine[i * (gy2 + 1) + j + 1], fine[i1 * (gy2 + 1) + j + 1], fx), fy);
                }
                for (int j = 0; j < 256; j++)
                    for (int i = 0; i < 512; i++)
                    {
                        // u divides by 512, not 511, so the column after the last would match
                        // column 0 under Repeat wrap. lat01 is 0 at v = .25, which Sphere maps to
                        // its equator, and 1 at the top row; below .25 it goes negative.
                        float u = i / 512f, lat01 = (j / 255f - .25f) / .75f;
                        Color c;
                        // Below the horizon the colour drops from a dimmed core to abyss by lat01
                        // = -.2 (v = .1). Above it, core fades to deep by .35 and on to abyss at
                        // the zenith.
                        if (lat01 < 0) c = Color.Lerp(core * .55f, abyss, Mathf.Clamp01(-lat01 * 5f));
                        else if (lat01 < .35f) c = Color.Lerp(core, deep, lat01 / .35f);
                        else c = Color.Lerp(deep, abyss, (lat01 - .35f) / .65f);
                        // two octaves: fine grain plus larger pools
                        float n = Noise(u, Mathf.Clamp01(lat01) * .9f) * .65f + Noise2(u, Mathf.Clamp01(lat01) * .9f) * .35f;
                        // Noise between .5 and .64 turns into wisps. They weaken toward the
                        // zenith, to a factor of .45 at the top, and vanish just below the
                        // horizon; they reach full strength from lat01 ≈ .083.
                        float wisps = Mathf.SmoothStep(.5f, .64f, n) * Mathf.Clamp01(1.15f - lat01 * .7f) * Mathf.Clamp01(lat01 * 9f + .25f);
                        // Wisps pull the colour toward scrim by up to 93%.
                        c = Color.Lerp(c, scrim, wisps * .93f);
                        c.a = 1f;
                        px[j * 512 + i] = c;
                    }
                sky.SetPixels(px); sky.Apply(true);
                sky.wrapModeU = TextureWrapMode.Repeat;
                sky.wrapModeV = TextureWrapMode.Clamp;
                return sky;
            }
        }

        public static Mesh Sphere
        {
            get
            {
                if (sphere != null) return sphere;
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                // 19 latitude rings of 33 vertices each; the 33rd repeats the first position so
                // the UV seam can jump.
                for (int j = 0; j <= 18; j++)
                {
                    float lat = Mathf.Lerp(-90f, 90f, j / 18f) * Mathf.Deg2Rad;
                    float y = Mathf.Sin(lat), r = Mathf.Cos(lat);
                    // v maps the equator to .25, the north pole to 1 and the south pole to 0. This
                    // matches lat01 in Sky, so three quarters of that texture covers the upper
                    // half.
                    float v = lat >= 0 ? .25f + .75f * (lat / (Mathf.PI * .5f)) : .25f * (1f + lat / (Mathf.PI * .5f));
                    for (int k = 0; k <= 32; k++)
                    {
                        float th = k * Mathf.PI * 2f / 32;
                        verts.Add(new Vector3(Mathf.Cos(th) * r, y, Mathf.Sin(th) * r));
                        // u runs 0..2, so the sky texture wraps twice around the sphere.
                        uvs.Add(new Vector2(k * (2f / 32), v));
                    }
                }
                var tris = new List<int>();
                for (int j = 0; j < 18; j++)
                    for (int k = 0; k < 32; k++)
                    {
                        // Rows are 33 vertices apart, and each cell gives two triangles.
                        int a = j * 33 + k, b = a + 1, c = a + 33, d = c + 1;
                        tris.AddRange(new[] { a, c, b, b, c, d });
                    }
                sphere = new Mesh { name = "ItachiNightSphere" };
                // On a unit sphere the positions double as the normals.
                sphere.SetVertices(verts); sphere.SetNormals(verts); sphere.SetUVs(0, uvs);
                sphere.SetTriangles(tris, 0);
                // A 2-unit box is the exact bounds for radius 1.
                sphere.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
                // SphereNormals gets its value only here, on the first read of Sphere, and is null
                // until then.
                SphereNormals = verts.ToArray();
                return sphere;
            }
        }
        public static Vector3[] SphereNormals;

        // ============================================================================================ FLOOR, HALO
        static Texture2D floorTex, haloTex;
        public static Texture2D FloorTex
        {
            get
            {
                if (floorTex != null) return floorTex;
                floorTex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                var px = new Color[256 * 256];
                for (int j = 0; j < 256; j++)
                    for (int i = 0; i < 256; i++)
                    {
                        // u and v run -1..1 from the centre, so r = 1 at the edge midpoints and
                        // the corners lie beyond it.
                        float u = (i - 127.5f) / 127.5f, v = (j - 127.5f) / 127.5f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        // |sin(34r)| raised to the 22nd power leaves thin rings every π/34 ≈ .092
                        // in r, about ten out to the rim, fading by r = 1.2.
                        float ripple = Mathf.Pow(Mathf.Abs(Mathf.Sin(r * 34f)), 22f) * Mathf.Clamp01(1.2f - r) * .5f;
                        // a*a*(3-2a) is a smoothstep, so alpha is 1 inside r = .87 and 0 from r =
                        // 1 on, giving a soft-edged disc.
                        float a = Mathf.Clamp01((1f - r) / .13f); a *= a * (3 - 2 * a);
                        // Dark red base; the rings lift mostly the red channel.
                        px[j * 256 + i] = new Color(.028f + ripple * .3f, 0f + ripple * .012f, .008f + ripple * .02f, a);
                    }
                floorTex.SetPixels(px); floorTex.Apply(true);
                floorTex.wrapMode = TextureWrapMode.Clamp;
                return floorTex;
            }
        }

        /// <summary>Soft dark ring halo: clear in the middle, fading in and out around the unit radius.</summary>
        public static Texture2D HaloTex
        {
            get
            {
                if (haloTex != null) return haloTex;
                haloTex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                var px = new Color[256 * 256];
                for (int j = 0; j < 256; j++)
                    for (int i = 0; i < 256; i++)
                    {
                        float u = (i - 127.5f) / 127.5f, v = (j - 127.5f) / 127.5f;
                        // Dividing by .8 puts the unit radius at 80% of the half-width.
                        float r = Mathf.Sqrt(u * u + v * v) / .8f;
                        // Inside the ring alpha is 0 up to r = .86, then rises as a square to 1 at
                        // r = 1; for example, r = .93 gives .25. Outside it falls back to 0 at r =
                        // 1.25, which is the texture's edge midpoint.
                        float a = r < 1f ? Mathf.Pow(Mathf.Clamp01((r - .86f) / .14f), 2f)
                                         : Mathf.Pow(Mathf.Clamp01((1.25f - r) / .25f), 1.6f);
                        px[j * 256 + i] = new Color(.03f, 0f, .008f, a);
                    }
                haloTex.SetPixels(px); haloTex.Apply(true);
                haloTex.wrapMode = TextureWrapMode.Clamp;
                return haloTex;
            }
        }

        // ============================================================================================ MOON
        public const float MoonRadius = 0.462f;
        /// <summary>
        /// MoonCentre and MoonRadius give the moon's disc in the picture's UV space, and MoonShards
        /// maps its unit circle through them.
        /// </summary>
        public static readonly Vector2 MoonCentre = new Vector2(0.49f, 0.485f);
        static Texture2D moonTex;
        /// <summary>The moon picture recoloured to crimson by its luminance.</summary>
        public static Texture2D MoonTex
        {
            get
            {
                if (moonTex != null) return moonTex;
                var src = Media.Texture("Storm_d24_10mon02_0.png");
                // When the picture is missing, Fx.Soft is stored and returned instead, so later
                // reads do not retry the lookup.
                if (src == null) return moonTex = Fx.Soft;
                int w = src.width, h = src.height;
                var rd = src.GetPixels();
                var px = new Color[rd.Length];
                for (int j = 0; j < rd.Length; j++)
                {
                    // Weighted luminance (.5, .4, .1), boosted by 1.55, clamped to 0..1 and raised
                    // to 1.35.
                    float l = Mathf.Pow(Mathf.Clamp01((rd[j].r * .5f + rd[j].g * .4f + rd[j].b * .1f) * 1.55f), 1.35f);
                    // Red follows l from .1 up, while green and blue follow l², so l = 1 gives (1,
                    // .16, .08) and l = 0 gives (.1, 0, .01). Alpha is forced opaque.
                    px[j] = new Color(.1f + l * .9f, l * l * .16f, .01f + l * l * .07f, 1f);
                }
                moonTex = new Texture2D(w, h, TextureFormat.RGBA32, true);
                moonTex.SetPixels(px);
                moonTex.Apply(true);
                moonTex.wrapMode = TextureWrapMode.Clamp;
                return moonTex;
            }
        }

        static Mesh[] shards;
        // outward direction of each shard's middle
        public static Vector2[] ShardDir;
        public static Mesh[] MoonShards
        {
            get
            {
                if (shards != null) return shards;
                var rnd = new System.Random(5); // fixed fracture pattern - the same every run
                const int n = 7;
                // radial cuts jittered within ±.35 of a slot around equal spacing
                var ang = new float[n + 1];
                // Jitter keeps each cut within ±.35 of its slot, so neighbouring cuts stay at
                // least .3 × 360/7 ≈ 15° apart and the angles always increase.
                for (int k = 0; k < n; k++) ang[k] = (k + (float)rnd.NextDouble() * .7f - .35f) * 360f / n;
                // The closing angle repeats the first plus a full turn, so the last shard spans
                // from the last cut round to the first.
                ang[n] = ang[0] + 360f;
                Vector2 at = new Vector2(.12f, -.08f); // fractures start slightly off the moon's centre
                shards = new Mesh[n];
                ShardDir = new Vector2[n];
                for (int s = 0; s < n; s++)
                {
                    var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
                    var col = new List<Color32>(); // alpha fades only at the very rim
                    void AddVertex(Vector2 p)
                    {
                        v.Add(new Vector3(p.x, p.y, 0));
                        // UV maps the unit disc onto the moon's circle; for example, p = (1, 0)
                        // gives u = .49 + .462 = .952.
                        uv.Add(new Vector2(MoonCentre.x + p.x * MoonRadius, MoonCentre.y + p.y * MoonRadius));
                        float rr = p.magnitude;
                        // Vertices inside r = .96 are fully opaque, and beyond it alpha is (1 -
                        // r)/.035. So the inner rim at .955 has alpha 255 and the outer rim at 1
                        // has alpha 0.
                        byte alpha = (byte)(255f * Mathf.Clamp01((1f - rr) / .035f + (rr < .96f ? 1f : 0f)));
                        col.Add(new Color32(255, 255, 255, alpha));
                    }
                    // centre, then an inner/outer rim pair per arc step
                    AddVertex(at);
                    // Eight arc steps give 16 rim vertices plus the centre, 17 in all.
                    for (int k = 0; k <= 7; k++)
                    {
                        float t = Mathf.Lerp(ang[s], ang[s + 1], k / 7f) * Mathf.Deg2Rad;
                        AddVertex(new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * .955f);
                        AddVertex(new Vector2(Mathf.Cos(t), Mathf.Sin(t)));
                    }
                    for (int k = 0; k < 7; k++)
                    {
                        // o is the inner vertex of arc step k and o + 1 its outer partner; o + 2
                        // and o + 3 are the next pair.
                        int o = 1 + k * 2;
                        tri.AddRange(new[] { 0, o + 2, o }); // fan centre
                        tri.AddRange(new[] { o, o + 2, o + 1, o + 2, o + 3, o + 1 }); // band
                    }
                    // Flat at z = 0, with no normals set.
                    var m = new Mesh { name = "ItachiMoonShard" + s };
                    m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(col); m.SetTriangles(tri, 0);
                    m.RecalculateBounds();
                    shards[s] = m;
                    // ShardDir uses the middle of the shard's angular span, measured from the
                    // moon's centre rather than from the off-centre start point.
                    float mid = (ang[s] + ang[s + 1]) * .5f * Mathf.Deg2Rad;
                    ShardDir[s] = new Vector2(Mathf.Cos(mid), Mathf.Sin(mid));
                }
                return shards;
            }
        }

        // ============================================================================================ EYE
        public static Texture2D Mangekyo => Media.Texture("Storm_d24_10meye01_0.png") ?? Fx.Ring;


        /// <summary>
        /// LookRotation(u, f) makes local z = u and local y = f, which leaves local x along the
        /// segment; scale then sets x to len and y to width. So geometry one unit long on x and
        /// centred on its pivot spans exactly from a to b.
        /// </summary>
        public static void Stretch(Transform t, Vector3 a, Vector3 b, float width, Camera cam)
        {
            Vector3 mid = (a + b) * .5f, axis = b - a;
            float len = axis.magnitude;
            // A near-zero length hides the object by zero scale.
            if (len < 1e-4f) { t.localScale = Vector3.zero; return; }
            axis /= len;
            // the width direction f stays perpendicular to both the segment and the view, so the
            // strip faces the camera
            Vector3 toCam = cam ? cam.transform.position - mid : Vector3.up;
            // Without a camera, world up stands in for the view direction.
            Vector3 f = Vector3.Cross(axis, toCam);
            // When the view runs along the segment the cross product vanishes, and world up is
            // used instead.
            if (f.sqrMagnitude < 1e-6f) f = Vector3.Cross(axis, Vector3.up);
            f.Normalize();
            Vector3 u = Vector3.Cross(axis, f);
            t.SetPositionAndRotation(mid, Quaternion.LookRotation(u, f));
            t.localScale = new Vector3(len, width, 1f);
        }

        // ============================================================================================ ROPE
        static Texture2D ropeTex;
        public static Texture2D RopeTex
        {
            get
            {
                // Built once: 32×8 with no mipmaps.
                if (ropeTex == null)
                {
                    ropeTex = new Texture2D(32, 8, TextureFormat.RGBA32, false);
                    var px = new Color[32 * 8];
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 32; x++)
                        {
                            // edge is 0 on the centre rows and 1 on the top and bottom rows, and
                            // alpha is 3·(1 - edge). So rows 0 and 7 are clear and row 1 is about
                            // .86.
                            float edge = Mathf.Abs(y / 7f * 2f - 1f);
                            // Four-pixel light and dark stripes shift two pixels per row, giving
                            // diagonal twists; Repeat lets them tile along the rope.
                            float c = (x + y * 2) % 8 < 4 ? .9f : .55f;
                            px[y * 32 + x] = new Color(c, c, c, Mathf.Clamp01((1f - edge) * 3f));
                        }
                    ropeTex.SetPixels(px);
                    ropeTex.Apply();
                    ropeTex.wrapMode = TextureWrapMode.Repeat;
                }
                return ropeTex;
            }
        }
        // readable CPU copy of any texture, at most 256 per side
        static Color32[] ReadSmall(Texture src, out int w, out int h, out Texture2D t)
        {
            // Sizes are clamped to 4..256 and Blit scales the source to fit, so aspect is not
            // kept: a 1024×512 texture is read as 256×256 and a 2×2 one as 4×4.
            w = Mathf.Clamp(src.width, 4, 256); h = Mathf.Clamp(src.height, 4, 256);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved and restored after ReadPixels, and the temporary
            // is released.
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            // t is the texture the caller fills and keeps, already at the reduced size with
            // mipmaps.
            t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0); RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return t.GetPixels32();
        }
        static void Trim(Dictionary<int, Texture2D> cache)
        {
            // Past 48 entries the whole cache is cleared, not just one entry. The copies are not
            // destroyed, since materials made earlier may still draw them; the engine frees those
            // that nothing uses any more.
            if (cache.Count <= 48) return;
            cache.Clear();
        }

        /// <summary>
        /// Both caches are keyed by the source's instance ID. Trim runs only on a miss, before the
        /// new copy is added.
        /// </summary>
        static readonly Dictionary<int, Texture2D> negTex = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, Texture2D> grayTex = new Dictionary<int, Texture2D>();
        /// <summary>Grey negative of a texture through a percentile ramp (dark -> NegBright, median -> NegMid,
        /// bright -> NegDark), cached per source as a readable copy.</summary>
        public static Texture NegOf(Texture src)
        {
            if (src == null) return null;
            int id = src.GetInstanceID();
            // The "&& tex" test treats a destroyed entry as a miss.
            if (negTex.TryGetValue(id, out var tex) && tex) return tex;
            Trim(negTex);
            try
            {
                var px = ReadSmall(src, out int w, out int h, out tex);
                var hist = new int[256];
                var lum = new byte[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // The integer weights 54 + 183 + 19 sum to 256, so the shift keeps y within
                    // 0..255.
                    byte y = (byte)((c.r * 54 + c.g * 183 + c.b * 19) >> 8); // Rec.709
                    lum[i] = y; hist[y]++;
                }
                // cut is 4% of the pixels. lo is the first bin where the running count from the
                // dark end exceeds it, hi the same from the bright end, and mid the median bin.
                // For 256×256 = 65536 pixels, cut = 2621.
                int lo = 0, hi = 255, acc = 0, cut = px.Length * 4 / 100;
                for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc > cut) { lo = i; break; } }
                acc = 0;
                for (int i = 255; i >= 0; i--) { acc += hist[i]; if (acc > cut) { hi = i; break; } }
                int mid = lo; acc = 0;
                for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc * 2 >= px.Length) { mid = i; break; } }
                // mid is forced to lie between lo and hi.
                mid = Mathf.Clamp(mid, lo, hi);
                // The floor of 8 stops division by a near-zero span. On a flat texture, where lo =
                // mid = hi, every pixel maps to NegBright.
                float lowSpan = Mathf.Max(8f, mid - lo), highSpan = Mathf.Max(8f, hi - mid);
                float bright = Tsk.NegBright, middle = Tsk.NegMid, dark = Tsk.NegDark, gamma = Tsk.NegGamma;
                for (int i = 0; i < px.Length; i++)
                {
                    float t = lum[i];
                    // Example with lo = 20, mid = 100, hi = 220: lowSpan is 80 and highSpan 120. t
                    // = 60 lands halfway from NegBright to NegMid, and t = 160 is halfway up the
                    // upper ramp before NegGamma bends it. Values below lo stay at NegBright and
                    // values above hi at NegDark.
                    float level = t <= mid ? Mathf.Lerp(bright, middle, Mathf.Clamp01((t - lo) / lowSpan))
                                                  : Mathf.Lerp(middle, dark, Mathf.Pow(Mathf.Clamp01((t - mid) / highSpan), gamma));
                    byte v = (byte)(255f * level);
                    // Alpha is kept from the source.
                    px[i] = new Color32(v, v, v, px[i].a);
                }
                tex.SetPixels32(px); tex.Apply(true);
                tex.wrapMode = src.wrapMode;
                tex.name = "ItachiNeg_" + src.name;
                negTex[id] = tex;
                return tex;
            }
            catch (System.Exception e)
            {
                // On failure the white texture is returned and nothing is cached, so the next call
                // tries again.
                Plugin.Log.LogWarning("ITACHI_TSK negative " + e.Message);
                return Texture2D.whiteTexture;
            }
        }

        /// <summary>Greyscale copy of a texture, cached per source.</summary>
        public static Texture GrayOf(Texture src)
        {
            if (src == null) return null;
            int id = src.GetInstanceID();
            if (grayTex.TryGetValue(id, out var tex) && tex) return tex;
            Trim(grayTex);
            try
            {
                var px = ReadSmall(src, out int w, out int h, out tex);
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // Same integer luminance as NegOf, written to all three channels with the
                    // source alpha.
                    byte y = (byte)((c.r * 54 + c.g * 183 + c.b * 19) >> 8);
                    px[i] = new Color32(y, y, y, c.a);
                }
                tex.SetPixels32(px); tex.Apply(true);
                tex.wrapMode = src.wrapMode;
                tex.name = "ItachiGray_" + src.name;
                grayTex[id] = tex;
                return tex;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("ITACHI_TSK gray " + e.Message);
                // On failure the source itself is returned and nothing is cached.
                return src;
            }
        }

        // texture slots that hold data rather than colour - a negative or grey copy of those is meaningless
        static readonly string[] dataMaps = { "normal", "bump", "mask", "splat", "control", "heightmap",
            "flowtex", "noise", "cloud", "distort", "slicealpha", "limb", "ramp" };

        // the material's colour texture: _MainTex if it is 2D, else the first 2D texture slot that is no data map
        static Texture AlbedoOf(Material src, out string name)
        {
            name = null;
            if (src.HasProperty("_MainTex"))
            {
                var main = src.GetTexture("_MainTex");
                // _MainTex wins whenever it holds a 2D texture.
                if (main && main.dimension == UnityEngine.Rendering.TextureDimension.Tex2D) { name = "_MainTex"; return main; }
            }
            var shader = src.shader;
            int count = shader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                string prop = shader.GetPropertyName(i);
                // Slot names are matched case-insensitively by substring, so "_NormalTex" or
                // "_BumpMap" is skipped. Shader property order decides which colour slot is found
                // first.
                string lower = prop.ToLowerInvariant();
                bool data = false;
                foreach (var d in dataMaps) if (lower.Contains(d)) { data = true; break; }
                if (data) continue;
                var t = src.GetTexture(prop);
                if (t && t.dimension == UnityEngine.Rendering.TextureDimension.Tex2D) { name = prop; return t; }
            }
            // Returns null, with name left null, when no slot qualifies.
            return null;
        }

        /// <summary>Black lit copy of a material that emits the negative of its colour texture.</summary>
        public static Material Negative(Material src)
        {
            var tex = AlbedoOf(src, out string prop);
            // Lit gives a black base colour with no specular and puts the found texture in its
            // main slot.
            var m = Lit(Color.black, tex, 0f);
            // Lit turned dithering on, so it is turned off again here.
            m.DisableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 0f);
            // Scale and offset belong to _MainTex, so they are copied only when the texture came
            // from that slot.
            if (tex && prop == "_MainTex")
            {
                m.mainTextureScale = src.mainTextureScale;
                m.mainTextureOffset = src.mainTextureOffset;
            }
            // Without a colour texture the emission map is plain white, so the emission is flat
            // grey.
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", tex ? NegOf(tex) : Texture2D.whiteTexture);
            m.SetFloat("_EmPower", 1f);
            float g = Tsk.NegGain;
            // Emission colour is NegGain grey.
            m.SetColor(EmColorId, new Color(g, g, g, 1f));
            // The cull mode is copied only when both shaders have the property.
            if (src.HasProperty("_Cull") && m.HasProperty("_Cull")) m.SetInt("_Cull", src.GetInt("_Cull"));
            // Cutout is turned on only when the source's value is above .5, and every source
            // keyword containing "CUTOUT" is enabled too.
            if (src.HasProperty("_EnableCutout") && m.HasProperty("_EnableCutout") && src.GetFloat("_EnableCutout") > .5f)
            {
                m.SetFloat("_EnableCutout", 1f);
                foreach (var kw in src.shaderKeywords)
                    if (kw.Contains("CUTOUT")) m.EnableKeyword(kw);
            }
            return m;
        }

        /// <summary>Copy of a material with its colour textures and colours turned grey.</summary>
        public static Material GrayCopy(Material src)
        {
            // Starts from a full copy of src, so every property not touched below keeps its value.
            var m = new Material(src);
            var shader = src.shader;
            for (int count = shader.GetPropertyCount(), i = 0; i < count; i++)
            {
                var type = shader.GetPropertyType(i);
                string prop = shader.GetPropertyName(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    string lower = prop.ToLowerInvariant();
                    bool data = false;
                    // Unlike AlbedoOf, slots with "ramp" in the name are not treated as data here,
                    // so ramp textures are greyed too.
                    foreach (var d in dataMaps) if (d != "ramp" && lower.Contains(d)) { data = true; break; }
                    if (data) continue;
                    var t = src.GetTexture(prop);
                    // Non-2D textures, such as cubemaps, stay as they are.
                    if (t && t.dimension == UnityEngine.Rendering.TextureDimension.Tex2D) m.SetTexture(prop, GrayOf(t));
                }
                else if (type == UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    var c = src.GetColor(prop);
                    // Every colour property is converted with weights .3, .59 and .11, keeping
                    // alpha; pure red (1, 0, 0) becomes .3 grey.
                    float y = c.r * .3f + c.g * .59f + c.b * .11f;
                    m.SetColor(prop, new Color(y, y, y, c.a));
                }
            }
            return m;
        }

        /// <summary>
        /// Property ID looked up once; Negative uses it for the emission colour.
        /// </summary>
        public static readonly int EmColorId = UnityEngine.Shader.PropertyToID("_EmColor");

        // ============================================================================================ MESH BUILDER
        sealed class MeshBuilder
        {
            /// <summary>
            /// The vertex, normal and UV lists grow in step, four entries per quad. tri holds two
            /// index lists, so Build can make one or two submeshes.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int>[] tri = { new List<int>(), new List<int>() };

            // flat quad whose normal points away from 'inside'; the winding follows the normal
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside, int sub, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // The normal comes from the first triangle, or from the second when the first has
                // no area, as when two corners meet at the blade's tip.
                var nrm = Vector3.Cross(b - a, c - a);
                if (nrm.sqrMagnitude < 1e-12f) nrm = Vector3.Cross(c - a, d - a);
                nrm.Normalize();
                var centre = (a + b + c + d) * .25f;
                // The normal is flipped when it points from the quad's centre back toward inside,
                // and the index order flips with it.
                bool flip = Vector3.Dot(nrm, centre - inside) < 0f;
                if (flip) nrm = -nrm;
                // Every quad adds four new vertices, so no vertex is shared and shading stays
                // flat.
                int i = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                n.Add(nrm); n.Add(nrm); n.Add(nrm); n.Add(nrm);
                uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
                if (flip) tri[sub].AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
                else tri[sub].AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }

            public void Box(Vector3 c, Vector3 half, int sub, float uvScale)
            {
                // o is the face centre's offset, and a and f are half-extents across the face. The
                // box centre serves as inside, so every face's normal points outward.
                void Face(Vector3 o, Vector3 a, Vector3 f)
                {
                    // UVs scale with face size: a face 2 units wide with uvScale .5 runs u from 0
                    // to 1.
                    float w = a.magnitude * 2f * uvScale, h = f.magnitude * 2f * uvScale;
                    Quad(c + o - a - f, c + o + a - f, c + o + a + f, c + o - a + f, c, sub,
                         new Vector2(0f, 0f), new Vector2(w, 0f), new Vector2(w, h), new Vector2(0f, h));
                }
                var x = Vector3.right * half.x; var y = Vector3.up * half.y; var z = Vector3.forward * half.z;
                // Six faces, one pair per axis.
                Face(x, z, y); Face(-x, z, y);
                Face(y, x, z); Face(-y, x, z);
                Face(z, x, y); Face(-z, x, y);
            }

            public Mesh Build(string name, int subs = 1)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv);
                // Submesh s takes tri[s], and bounds are computed from the vertices.
                m.subMeshCount = subs;
                for (int s = 0; s < subs; s++) m.SetTriangles(tri[s], s);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
