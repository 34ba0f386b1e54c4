/*
 * Keeps a pool of ribbon objects, each holding a list of timed edge samples that Add appends and
 * Build turns into a strip of quads between consecutive samples. Build runs after every Add and
 * again once per frame from LateUpdate, dropping samples past their life, so an idle ribbon
 * empties itself and Get can hand it out again. All ribbons share one material with a generated
 * alpha texture, while each ribbon sets its own brightness through a property block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>
    /// Fading additive ribbon mesh traced behind the blade.
    /// </summary>
    public sealed class BladeRibbon : MonoBehaviour
    {
        public static float Bright = 1f;
        // how much of the lifetime the arc spends fading out
        public static float FadeTail = 0.55f;

        /// <summary>
        /// A ribbon counts as free for reuse once its sample list is empty.
        /// </summary>
        static readonly List<BladeRibbon> pool = new List<BladeRibbon>();

        struct EdgeSample
        {
            public Vector3 inner, outer;
            public float born, life;
        }
        readonly List<EdgeSample> pts = new List<EdgeSample>();
        readonly List<Vector3> vs = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> tri = new List<int>();
        Mesh mesh;
        MeshRenderer mr;
        MaterialPropertyBlock mpb;
        static Material mat;
        static Texture2D tex;
        int builtFrame = -1;
        float lastAdd;

        // procedural alpha mask: brightest toward the outer edge (v) and the newest end (u)
        static Texture2D Tex
        {
            get
            {
                // Built on first use and cached; later reads return the same texture.
                if (tex) return tex;
                tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                var d = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float cx = x / 63f, cy = y / 63f;
                    // The outer edge is brightest, from a v⁴ ramp plus a smooth step up from 0.8 to
                    // 0.93, and the last 5% fades to the rim. The u^2.2 streak dims the oldest end.
                    float mask = (Mathf.Pow(cy, 4f) * 0.75f + Step(0.80f, 0.93f, cy) * 0.25f)
                               * (1f - Step(0.95f, 1f, cy));
                    float streak = Mathf.Pow(cx, 2.2f);
                    d[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(mask * streak));
                }
                tex.SetPixels(d);
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
        }
        /// <summary>
        /// Smoothstep, 0 at or below e0 and 1 at or above e1 with zero slope at both ends; for x =
        /// 0.865 between 0.80 and 0.93, t is 0.5 and so is the result.
        /// </summary>
        static float Step(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        public static BladeRibbon Get()
        {
            // Drops entries whose objects were destroyed before looking for a free one.
            pool.RemoveAll(r => !r);
            foreach (var r in pool) if (r.pts.Count == 0) return r;

            var go = new GameObject("ItachiBladeRibbon");
            Object.DontDestroyOnLoad(go);
            var rb = go.AddComponent<BladeRibbon>();
            rb.mesh = new Mesh();
            rb.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = rb.mesh;
            rb.mr = go.AddComponent<MeshRenderer>();
            if (!mat)
            {
                mat = Fx.Additive(Tex);
                mat.SetColor("_TintColor", new Color(0.93f, 0.96f, 1f, 1f));
            }
            rb.mr.sharedMaterial = mat;
            rb.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rb.mr.receiveShadows = false;
            rb.mpb = new MaterialPropertyBlock();
            pool.Add(rb);
            return rb;
        }

        public void Add(Vector3 inner, Vector3 outer, float life)
        {
            pts.Add(new EdgeSample { inner = inner, outer = outer, born = Time.time, life = life });
            // Caps the strip at 160 samples by discarding the oldest.
            if (pts.Count > 160) pts.RemoveAt(0);
            lastAdd = Time.time;
            Build();
        }

        void LateUpdate()
        {
            // Skips a second rebuild when Add already built this frame, but keeps expiry and
            // fading going while no samples arrive.
            if (pts.Count > 0 && builtFrame != Time.frameCount) Build();
        }

        void Build()
        {
            builtFrame = Time.frameCount;
            float now = Time.time;
            pts.RemoveAll(p => now - p.born >= p.life);
            vs.Clear(); uv.Clear(); tri.Clear();
            mesh.Clear();

            // A strip needs two samples; with fewer the renderer is hidden, which also happens
            // once every sample has expired.
            if (pts.Count < 2) { if (mr) mr.enabled = false; return; }
            if (mr) mr.enabled = true;

            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var p = pts[i];
                vs.Add(p.inner); vs.Add(p.outer);
                // u runs from 0 at the oldest sample to 1 at the newest, e.g. three samples get 0,
                // 0.5 and 1, so the texture's streak brightens toward the newest end.
                float u = i / (float)(n - 1);
                uv.Add(new Vector2(u, 0f));
                uv.Add(new Vector2(u, 1f));
                if (i > 0)
                {
                    // Sample i-1 owns vertices k (inner) and k+1 (outer), sample i owns k+2 and
                    // k+3; the two triangles cover that quad.
                    int k = (i - 1) * 2;
                    tri.Add(k); tri.Add(k + 1); tri.Add(k + 2);
                    tri.Add(k + 1); tri.Add(k + 3); tri.Add(k + 2);
                }
            }
            mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();

            // full brightness after the last segment is added, fading over the
            // last part of its life
            float life = pts[n - 1].life;
            float sinceAdd = now - lastAdd;
            // With life 0.1 and FadeTail 0.55 the ribbon stays at full Bright for 0.045 s after
            // the last Add, then falls linearly to zero at 0.1 s, so 0.0725 s after it is at half.
            // The 0.001 floor avoids a division by zero when life or FadeTail is 0.
            float f = Bright * Mathf.Clamp01(1f - Mathf.Max(0f, sinceAdd - life * (1f - FadeTail))
                                            / Mathf.Max(0.001f, life * FadeTail));
            mpb.SetColor("_TintColor", new Color(0.93f, 0.96f, 1f, f));
            mr.SetPropertyBlock(mpb);
        }
    }
}
