/*
 * Keeps a capped, reusable set of hidden rig copies, each of which holds its own katana out toward
 * a chosen point. Get hands out an idle entry, or builds a new one while fewer than Max live
 * entries exist, giving its renderers cached replacement materials and attaching a blade mesh.
 * Place must run before Pose: it fixes Feet, Tip, Facing and Dir from the target, marks the entry
 * Busy and shows it. Pose then samples the clip, solves the right arm with TwoBone, sets the blade
 * at the hand and applies the fade through one property block. Release hides the entry and frees
 * it for reuse.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod
{
    /// <summary>
    /// A pooled puppet that mirrors a strike at a victim. Up to Max can show at once.
    /// </summary>
    public sealed class Apparition
    {
        public const string Clip = "cmb00";
        public static int Max = 8;
        /// <summary>
        /// Shared by every caller; entries whose root GameObject has been destroyed are pruned in
        /// Get before the Max check.
        /// </summary>
        private static readonly List<Apparition> pool = new List<Apparition>();

        /// <summary>
        /// Shoulder offset in the rig's own frame, x along right, y up and z along fwd, multiplied
        /// by Scale in Place.
        /// </summary>
        public static Vector3 Anchor = new Vector3(0.10f, 1.28f, 0.30f);   // shoulder in rig space
        public static float Reach = 0.46f;                                 // metres from shoulder to wrist
        public static float GripGap = 0.13f;
        public static float Travel = 0.78f;
        public static float GripDrop = 0.015f;
        /// <summary>
        /// Clip frames, not seconds; Pose divides by 30. FrameBack is reached at full draw-back,
        /// FrameReady at s = 0 and FrameStrike at s = 1.
        /// </summary>
        public static float FrameReady = 1f;
        public static float FrameStrike = 4.6f;
        public static float FrameBack = 0.35f;
        /// <summary>
        /// Weights on right, up and fwd that build the pole vector, which picks the side the elbow
        /// bends toward.
        /// </summary>
        public static float PoleX = 0.55f, PoleY = -1f, PoleZ = -0.25f;

        public bool Busy;
        public Vector3 Feet, Tip;
        public Quaternion Facing;
        private GameObject root;
        private Transform rig;
        private AnimationClip clip;
        private Renderer[] rends;
        private MaterialPropertyBlock mpb;

        private Transform[] bones;
        private Transform upper, fore, hand;
        private Transform k1, k4;
        private Transform katana;
        private Renderer katanaR;
        private Vector3 right, fwd;

        public void Wear(int skin) => Rigs.Wear(rig, skin);
        public Vector3 Dir { get; private set; }
        public Vector3 TipNow => katana ? katana.position + katana.forward * NightFx.KatanaLength * Scale : Tip;   // tip follows its own weapon
        public Vector3 Chest => root ? root.transform.position + Vector3.up * 1.15f * Scale : Feet;

        // Cached per source material.
        private static readonly Dictionary<Material, Material> mats = new Dictionary<Material, Material>();
        public static bool NegativeApparitions = true;
        public static float NegGain = 0.8f;
        /// <summary>
        /// One replacement per source material, kept across calls; a cache hit counts only while
        /// the cached material still exists. A null source is returned unchanged, and the settings
        /// read here are fixed at creation, so later changes to NegativeApparitions or NegGain do
        /// not reach cached materials.
        /// </summary>
        private static Material Mat(Material src)
        {
            if (!src) return src;
            if (mats.TryGetValue(src, out var cached) && cached) return cached;

            // Eye materials are told apart by their texture name; everything else gets the negative or a plain copy.
            bool eye = src.mainTexture && src.mainTexture.name.Contains("eye");

            Material m;
            if (NegativeApparitions && !eye)
            {
                m = NightFx.Negative(src);
                float g = NegGain;
                m.SetColor(NightFx.EmColorId, new Color(g, g, g, 1));
            }
            else m = new Material(src);

            // Every replacement gets dithering and a _Fade of 1 where the shader has those
            // properties, so Pose can fade it through the property block.
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1);

            if (eye)
            {
                // Eyes go white with a red glow.
                m.color = Color.white;
                NightFx.Glow(m, new Color(1, 0.08f, 0.06f), Tsk.EyeGlow);
            }
            else if (!NegativeApparitions)
            {
                m.color = new Color(src.color.r * Tsk.AppTintR, src.color.g * Tsk.AppTintG, src.color.b * Tsk.AppTintB, 1f);
            }
            return mats[src] = m;
        }

        public static Apparition Get()
        {
            // The first idle entry with a live root is reused; busy entries are skipped.
            foreach (var a in pool) if (a.root && !a.Busy) return a;
            pool.RemoveAll(a => !a.root);
            // Returns null once Max live entries exist and all are busy, so callers must handle
            // null.
            if (pool.Count >= Max) return null;

            var ap = new Apparition();
            var host = new GameObject("ItachiApparition");
            // The host survives scene loads, so pooled entries carry over between scenes.
            Object.DontDestroyOnLoad(host);
            ap.root = host;

            var go = Rigs.Instantiate(host.transform);
            go.SetActive(true);
            ap.rig = go.transform;
            var anim = go.GetComponent<Animation>();
            if (anim)
            {
                ap.clip = anim.GetClip(Clip);
                // The Animation component is stopped and disabled so it never drives the bones;
                // Pose samples the clip by hand instead.
                anim.Stop(); anim.enabled = false;
            }
            // Outline renderers are switched off here and left out of rends, so Pose never turns
            // them back on.
            foreach (var o in go.GetComponentsInChildren<Renderer>(true))
                if (o.name.EndsWith("_outline")) o.enabled = false;
            ap.rends = go.GetComponentsInChildren<Renderer>(true)
                         .Where(rr => !rr.name.EndsWith("_outline")).ToArray();
            foreach (var r in ap.rends) r.sharedMaterial = Mat(r.sharedMaterial);
            ap.mpb = new MaterialPropertyBlock();

            ap.bones = go.GetComponentsInChildren<Transform>(true);
            ap.upper = ap.Find("r upperarm");
            ap.fore  = ap.Find("r forearm");
            ap.hand  = ap.Find("r hand");
            ap.k1    = ap.Find("r finger1");
            ap.k4    = ap.Find("r finger4");

            // Its own blade, from the same shared mesh the cut effects use.
            var blade = new GameObject("apparition katana");
            blade.transform.SetParent(host.transform, false);
            blade.AddComponent<MeshFilter>().sharedMesh = NightFx.Katana;
            var r2 = blade.AddComponent<MeshRenderer>();
            r2.sharedMaterials = NightFx.KatanaMats;
            r2.shadowCastingMode = ShadowCastingMode.Off;
            ap.katana = blade.transform; ap.katanaR = r2;

            pool.Add(ap);
            // A new entry leaves inactive and not Busy; Place activates it.
            host.SetActive(false);
            return ap;
        }

        private Transform Find(string s)
        {
            // Exact name match on the prefixed bone name. A missing bone gives null, and Pose then
            // skips the arm solve and blade placement.
            var want = "itc00t0 " + s;
            foreach (var t in bones) if (t.name == want) return t;
            return null;
        }

        public float Scale = 1f;

        /// <summary>
        /// Stands the apparition so that its arm, solved from a fixed shoulder, reaches the given tip
        /// along the given direction. tip is where the point lands.
        /// </summary>
        public void Place(Vector3 tip, Vector3 toward, float feetY)
        {
            fwd = toward; fwd.y = 0; fwd.Normalize();
            right = Vector3.Cross(Vector3.up, fwd);

            // Fixed shoulder, then the arm is solved to reach the fixed tip; feet are wherever the
            // shoulder stands.
            float dist = (Reach + GripGap + NightFx.KatanaLength) * Scale;
            var anchor = Anchor * Scale;
            root.transform.localScale = Vector3.one * Scale;
            // up is the tip's height above the shoulder, clamped to half of dist so the
            // shoulder-to-tip line tilts at most 30 degrees. For dist 1.2 and a tip 1.0 above the
            // shoulder, up becomes 0.6 and back becomes sqrt(1.44 - 0.36), about 1.04.
            float up = Mathf.Clamp(tip.y - (feetY + anchor.y), -dist * 0.5f, dist * 0.5f);
            float back = Mathf.Sqrt(dist * dist - up * up);
            // Feet go back from the tip by back plus the anchor's forward offset and sideways by
            // its x offset, so the shoulder sits exactly dist from the tip.
            Feet = tip - fwd * (anchor.z + back) - right * anchor.x;
            Feet.y = tip.y - up - anchor.y;
            Tip = tip; Facing = Quaternion.LookRotation(fwd);
            // Dir points from that shoulder to the tip; arm, grip gap and blade together span this
            // line.
            Dir = (Tip - (Feet + right * anchor.x + Vector3.up * anchor.y + fwd * anchor.z)).normalized;
            Busy = true;
            root.SetActive(true);
            // Fade 0 leaves every renderer disabled until a later Pose call raises the fade.
            Pose(0, 0);
        }
        /// <summary>
        /// Facing and Dir are not recomputed, so the whole pose slides rigidly.
        /// </summary>
        public void Shift(Vector3 delta) { Feet += delta; Tip += delta; }   // its own tip moves with it

        public void Pose(float s, float fade)
        {
            if (!root) return;
            root.transform.SetPositionAndRotation(Feet, Facing);

            // Sample, then put the rig's own transform back.
            float frame = s <= 0 ? Mathf.Lerp(FrameReady, FrameBack, Mathf.Clamp01(-s / Mathf.Max(0.01f, Tsk.Draw)))
                                 : Mathf.Lerp(FrameReady, FrameStrike, Mathf.Clamp01(s)) + Mathf.Max(0, s - 1) * 12f;
            // frame comes from s: at s = -Tsk.Draw it is FrameBack, at s = 0.5 it is 2.8, and past
            // 1 it keeps rising 12 frames per unit, so s = 1.2 gives 4.6 + 2.4 = 7.0.
            if (clip)
            {
                // SampleAnimation also writes the rig root, so its local transform is saved and
                // put back to keep the Feet and Facing placement.
                var p = rig.localPosition; var qq = rig.localRotation;
                clip.SampleAnimation(rig.gameObject, frame / 30f);
                rig.localPosition = p; rig.localRotation = qq;
            }

            // The wrist sits blade length plus grip gap back from Tip, pulled further back by
            // Travel times (1 - s). At scale 1, s = 0 gives 0.78 back, s = 1 gives none, and s is
            // capped at 1.06, reaching about 0.047 past.
            var wristTarget = Tip - Dir * ((NightFx.KatanaLength + GripGap) * Scale) - Dir * (Travel * Scale * (1f - Mathf.Min(s, 1.06f)));
            if (upper && fore && hand)
            {
                var pole = right * PoleX + Vector3.up * PoleY + fwd * PoleZ;
                TwoBone(upper, fore, hand, wristTarget, pole);

                // Hold the blade's length along the grip line, palm on the grip.
                if (k1 && k4)
                {
                    // From the hand to the midpoint of the two finger bones; the hand turns so
                    // this line lies along Dir, skipped when the two points coincide.
                    var along = (k1.position + k4.position) * 0.5f - hand.position;
                    if (along.sqrMagnitude > 1e-8f) hand.rotation = Quaternion.FromToRotation(along.normalized, Dir) * hand.rotation;
                }

                // The katana sits a grip gap out from the hand, a touch under the palm, pointing along Dir.
                katana.SetPositionAndRotation(
                    hand.position + Dir * (GripGap * Scale) - Vector3.up * (GripDrop * Scale),
                    Quaternion.LookRotation(Dir, Vector3.up));
            }

            mpb.SetFloat("_Fade", Mathf.Clamp01(fade));
            // At 0.01 or less the renderers are disabled outright rather than drawn fully faded.
            bool vis = fade > 0.01f;
            foreach (var r in rends) if (r) { r.enabled = vis; r.SetPropertyBlock(mpb); }
            if (katanaR) { katanaR.enabled = vis; katanaR.SetPropertyBlock(mpb); }
        }

        /// <summary>
        /// Law-of-cosines two-bone solve. The distance is clamped just inside the reachable range
        /// so the triangle never collapses; an out-of-range target gets a nearly straight arm
        /// pointed at it. ca is the cosine of the angle at a, mid is the elbow placed on the pole
        /// side, a turns to face mid, then b turns toward the reached end on the axis, using b's
        /// position read after a has turned.
        /// </summary>
        private static void TwoBone(Transform a, Transform b, Transform c, Vector3 target, Vector3 pole)
        {
        var pa = a.position;
        float la = (b.position - pa).magnitude, lb = (c.position - b.position).magnitude;
        var v = target - pa;
        float d = Mathf.Clamp(v.magnitude, Mathf.Abs(la - lb) + 0.03f, la + lb - 0.004f);
        var axis = v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.forward;
        float ca = Mathf.Clamp((la * la + d * d - lb * lb) / (2 * la * d), -1f, 1f);
        float sa = Mathf.Sqrt(1 - ca * ca);
        var side = Vector3.ProjectOnPlane(pole, axis);
        // A pole parallel to the reach axis has no usable side, so straight down is used instead.
        if (side.sqrMagnitude < 1e-8f) side = Vector3.ProjectOnPlane(Vector3.down, axis);
        side.Normalize();
        var mid = pa + axis * (la * ca) + side * (la * sa);
        a.rotation = Quaternion.FromToRotation(b.position - pa, mid - pa) * a.rotation;
        b.rotation = Quaternion.FromToRotation(c.position - b.position, pa + axis * d - b.position) * b.rotation;
        }

        public void Release() { Busy = false; if (root) root.SetActive(false); }
        /// <summary>
        /// Only hides live entries; they stay in the pool for reuse.
        /// </summary>
        public static void ReleaseAll() { foreach (var ap in pool) if (ap.root) ap.Release(); }
    }
}
