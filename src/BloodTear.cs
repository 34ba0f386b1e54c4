/*
 * Shows a short blood-red strip under a character's right eye that grows downward, holds, then
 * fades and removes itself. Show replaces any existing tear under the head bone, parents a new one
 * there and poses it at once. Tick then runs every LateUpdate from the recorded start time and
 * lifetime.
 */
using R2API;
using RoR2;
using UnityEngine;
using UR = UnityEngine.Random;

namespace ItachiMod
{
    // A tear of blood below the eye: a short, thin strip that grows from
    // the eye, hangs, then fades away.
    public sealed class BloodTear : MonoBehaviour
    {
        public static float Length = 0.06f, Width = 0.009f; // short thread
        private static Material mat;

        /// <summary>
        /// Created on first use and shared by every tear; each tear fades through its own property
        /// block so the shared tint stays opaque.
        /// </summary>
        private static Material Mat
        {
            get
            {
                if (!mat)
                {
                    mat = Fx.AlphaTex(Fx.Soft);
                    mat.SetColor("_TintColor", new Color(0.42f, 0f, 0.03f, 1f));
                }
                return mat;
            }
        }

        public static void Show(CharVisual v, float seconds)
        {
            if (!v || v.isDisplay) return; // no tear on display models
            var head = v.Bone("head");
            var eye = v.Bone("eyedown_r") ?? v.Bone("eye_r");
            if (!head || !eye) return;
            // one tear at a time
            var old = head.GetComponentInChildren<BloodTear>();
            if (old) Destroy(old.gameObject);
            var go = new GameObject("ItachiBloodTear");
            go.transform.SetParent(head, false);
            var t = go.AddComponent<BloodTear>();
            t.t0 = Time.time;
            t.life = seconds;
            // just in front of the eye, facing back at the face
            var fwd = v.transform.forward;
            fwd.y = 0f;
            // Uses the body's forward flattened to the ground; if it is nearly vertical, world
            // forward is used to avoid normalizing a near-zero vector.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            go.transform.position = eye.position + fwd * 0.012f;
            go.transform.rotation = Quaternion.LookRotation(-fwd, Vector3.up);
            var b = Fx.Quad(go.transform, Mat, "tear");
            t.strip = b.transform;
            t.r = b.GetComponent<Renderer>();
            t.mpb = new MaterialPropertyBlock();
            // Posed immediately so the first rendered frame isn't the quad's default size.
            t.Tick();
        }

        private float t0, life;
        private Transform strip;
        private Renderer r;
        private MaterialPropertyBlock mpb;
        private void LateUpdate() { Tick(); }

        private void Tick()
        {
            var age = Time.time - t0;
            var grow = Mathf.Clamp01(age / 0.45f);
            // With life 2, alpha stays 1 until age 1.5, then falls to 0 at age 2.
            var alpha = Mathf.Clamp01((life - age) / 0.5f);
            if (age > life) { Destroy(gameObject); return; }
            // Ease-out growth: at age 0.225, grow is 0.5, giving 0.75 of Length.
            var len = Length * grow * (2f - grow);
            // Shifted down by half its length so the top edge stays at the eye while the strip
            // extends downward.
            strip.localPosition = Vector3.down * len * 0.5f;
            strip.localScale = new Vector3(Width, Mathf.Max(0.002f, len), 1f);
            mpb.SetColor("_TintColor", new Color(0.42f, 0f, 0.03f, alpha));
            r.SetPropertyBlock(mpb);
        }
    }
}
