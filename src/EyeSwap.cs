/*
 * Temporarily replaces a character's eye materials with a generated one that paints an iris
 * texture into the center of the eye texture. Mangekyo switches the eyes on and records an end
 * time. A single persistent Tick object checks those times every LateUpdate and restores the
 * regular eye material when each one expires. The generated material is built on first use and
 * shared by all characters.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // Mangekyo eyes: the eye renderers get a blended eye material for a while, then the
    // normal one comes back.
    public static class EyeSwap
    {
        /// <summary>
        /// End time for each visual whose eyes are swapped. A new Mangekyo call overwrites it, so
        /// the latest call decides.
        /// </summary>
        static readonly Dictionary<CharVisual, float> until = new Dictionary<CharVisual, float>();
        static Material mat;

        static Material Mat
        {
            get
            {
                if (mat) return mat;
                // A copy of the regular eye material, so the texture change below leaves the
                // original untouched.
                mat = new Material(Rigs.Mat("Storm_2itceye_0.png"));
                // Any failure is logged and leaves the copy with its original texture, so the swap
                // still happens.
                try
                {
                    var eye = Media.Texture("Storm_2itceye_0.png");
                    var iris = Media.Texture("Storm_d24_10meye01_0.png");
                    if (eye && iris)
                    {
                        var tex = new Texture2D(eye.width, eye.height, TextureFormat.RGBA32, true);
                        var eyePx = eye.GetPixels(); var irisPx = iris.GetPixels();
                        float cx = eye.width * 0.5f, cy = eye.height * 0.5f;
                        // R is a fixed fraction of the eye texture width; only pixels within R of
                        // the center change.
                        float R = eye.width * 0.11328125f;
                        // Radius 0..R maps onto the iris texture's central disc, whose radius is
                        // 48% of its smaller side.
                        float rm = Mathf.Min(iris.width, iris.height) * 0.48f;
                        for (int y = 0; y < eye.height; y++)
                            for (int x = 0; x < eye.width; x++)
                            {
                                float px = x - cx, py = y - cy;
                                float di = Mathf.Sqrt(px * px + py * py);
                                if (di > R) continue;
                                int mx = Mathf.Clamp((int)(iris.width * 0.5f + px / R * rm), 0, iris.width - 1);
                                int my = Mathf.Clamp((int)(iris.height * 0.5f + py / R * rm), 0, iris.height - 1);
                                var c = irisPx[my * iris.width + mx];
                                // Blends in over the outer 2.5 pixels of the disc, weighted by the
                                // iris alpha.
                                float fade = Mathf.Clamp01((R - di) / 2.5f);
                                eyePx[y * eye.width + x] = Color.Lerp(eyePx[y * eye.width + x], new Color(c.r, c.g, c.b, 1f), c.a * fade);
                            }
                        // Mipmaps are rebuilt from the composited pixels.
                        tex.SetPixels(eyePx); tex.Apply(true); tex.wrapMode = TextureWrapMode.Repeat;
                        mat.mainTexture = tex;
                    }
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("ITACHI_EYES " + e.Message); }
                return mat;
            }
        }

        public static void Mangekyo(CharVisual v, float seconds)
        {
            if (!v) return;
            until[v] = Time.time + seconds;
            Set(v, true);
            // The ticker is created on the first call and survives scene loads.
            if (!ticker)
            {
                ticker = new GameObject("ItachiEyeSwap"); Object.DontDestroyOnLoad(ticker);
                ticker.AddComponent<Tick>();
            }
        }
        static GameObject ticker;

        static void Set(CharVisual v, bool on)
        {
            // Turning off reapplies the regular eye material.
            var m = on ? Mat : Rigs.Mat("Storm_2itceye_0.png");
            var model = v.GetComponent<CharacterModel>();
            // Matches eye renderers by name, including inactive ones.
            foreach (var r in v.Presentation.GetComponentsInChildren<Renderer>(true))
                if (r.name.Contains("eye_l_") || r.name.Contains("eye_r_")) r.sharedMaterial = m;
            // Also updates the model's base renderer entries; these are structs, so each changed
            // copy is written back into the array.
            if (model && model.baseRendererInfos != null)
                for (int i = 0; i < model.baseRendererInfos.Length; i++)
                {
                    var ri = model.baseRendererInfos[i];
                    if (ri.renderer && (ri.renderer.name.Contains("eye_l_") || ri.renderer.name.Contains("eye_r_")))
                    { ri.defaultMaterial = m; model.baseRendererInfos[i] = ri; }
                }
        }

        sealed class Tick : MonoBehaviour
        {
            void LateUpdate()
            {
                // Iterates over a copy because expired or destroyed entries are removed.
                foreach (var kv in new List<KeyValuePair<CharVisual, float>>(until))
                {
                    // A destroyed visual is dropped without restoring anything.
                    if (!kv.Key) { until.Remove(kv.Key); continue; }
                    if (Time.time >= kv.Value) { Set(kv.Key, false); until.Remove(kv.Key); }
                }
            }
        }
    }
}
