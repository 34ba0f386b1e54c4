using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    // One decoy. Every placement was authored already placed — the clone
    // arrives where it's standing and does its part there; nobody travels.
    public sealed class CloneSpec
    {
        public string clip;
        /// <summary>
        /// Frames of the clip, sampled at 30 per second.
        /// </summary>
        public float startF, hitF, endF;
        public Vector3 from, to; // where the body is drawn at each end
        public Vector3 crowFrom;  // where a Stream flock boils up from
        public Quaternion facing; // fixed for the whole action
        public float form;        // seconds for the crows to resolve into a body
        public float hitIn;       // seconds into the clip of the body's cut
        public float follow;      // seconds the cut continues after hitting
        public float roll;
        public int skin;
        public bool slash;        // grasped kunai cutting, not a bare arm
        public bool kunai = true; // false only for the no-kunai slash fallback
        public bool streamCrows;
        public bool thrust;        // kunai aligned with the wrist
        public float scale = 1f;   // scale of the slash's follow-through
        public float windMul = 1f; // speed of the same cut
        public StrikeAim aim;     // where the blade points
        /// <summary>
        /// Fraction of the from→to path reached at the cut. Negative means a plain smoothstep over
        /// the whole life.
        /// </summary>
        public float pathHit = -1f; // the body arrives at this point on the path by hitIn
        public int crows, seed;
        // radius the converging crows gather from
        public float convergeR = 1.7f;
        public float darkStart = -1f; // how long the body stays pitch dark; -1 = CloneActor.DarkStart
    }

    // One decoy. Every placement was authored already PLACED — the body waiting
    // where it was cut, the cut part way through its course, the crows arriving
    // from where they should. Nothing here TRAVELS far: the animation stays
    // inside the spot it stands in and what moves is the crows layered over it.
    // The body stays hidden while the crows gather, then fades in.
    public sealed class CloneActor : MonoBehaviour
    {
        // fade-out after the cut and reveal timing
        public static float OutTime = 0.16f, DarkStart = 0.12f, SolidAt = 0.8f, RevealFrom = 0.2f;

        /// <summary>
        /// Shared across all clones and never shrinks below what was made, at most MaxClones.
        /// </summary>
        private static readonly List<CloneActor> pool = new List<CloneActor>();
        public static int MaxClones = 3;
        private bool revealed, contacted, outBurst;
        // a foe farther than this from the blade takes no cut
        public static float ContactReach = 1.4f;
        public static float CutSize = 2.1f;
        public static Color CrowTone = new Color(0.035f, 0.035f, 0.05f, 1f);

        private Transform rig;
        private Animation anim;
        private Renderer[] rends;
        private Color[] baseCol;
        private MaterialPropertyBlock mpb;
        private AnimationClip clip;
        private Transform[] bones;
        private Transform kunai, hand, k1, k4, fore;
        private CloneSpec sp;
        private SlashArm slash;
        private float t0, endT, pausedDone, pauseFrom = -1f, pauseUntil = -1f;
        private bool burst;
        public bool Busy;
        public static int Contacts;

        public static int Live
        {
            get
            {
                int n = 0;
                // Destroyed entries are skipped, not counted.
                foreach (var c in pool) if (c && c.Busy) n++;
                return n;
            }
        }

        private static CloneActor Get()
        {
            foreach (var c in pool) if (c && !c.Busy) return c;
            // Destroyed actors are purged before the count, so they don't use up headroom.
            pool.RemoveAll(c => !c);
            if (pool.Count >= MaxClones)
            {
                // out of headroom: end the OLDEST clone cleanly and reuse it
                var oldest = pool.OrderBy(c => c.t0).First();
                oldest.Finish();
                return oldest;
            }

            var go = new GameObject("ItachiCrowClone");
            // Survives scene loads, since the static pool keeps referencing it.
            Object.DontDestroyOnLoad(go);
            var actor = go.AddComponent<CloneActor>();
            var r = Rigs.Instantiate(go.transform);
            r.SetActive(true);
            actor.rig = r.transform;
            actor.anim = r.GetComponent<Animation>();
            if (actor.anim)
            {
                actor.anim.Stop(); // clips sampled by hand
                actor.anim.enabled = false; // nothing plays back on these
            }
            // Outline renderers are turned off and left out of the fade list.
            foreach (var rr in r.GetComponentsInChildren<Renderer>(true)) if (rr.name.EndsWith("_outline")) rr.enabled = false;
            actor.rends = r.GetComponentsInChildren<Renderer>(true).Where(rr => !rr.name.EndsWith("_outline")).ToArray();
            foreach (var rr in actor.rends) rr.sharedMaterial = Rigs.CloneMat(rr.sharedMaterial);
            // The base colour is captured once per renderer, and white when the material has no
            // _Color. Fading later writes it back through the property block.
            actor.baseCol = actor.rends.Select(rr => rr.sharedMaterial && rr.sharedMaterial.HasProperty("_Color")
                ? rr.sharedMaterial.color : Color.white).ToArray();
            actor.mpb = new MaterialPropertyBlock();
            actor.bones = r.GetComponentsInChildren<Transform>(true);
            actor.hand = actor.Find("r hand");
            actor.k1 = actor.Find("r finger1");
            actor.k4 = actor.Find("r finger4");
            actor.fore = actor.Find("r forearm");
            var km = ItachiFx.KunaiMesh(out var kunaiMat);
            var kg = new GameObject("clone kunai");
            kg.transform.SetParent(go.transform, false);
            kg.AddComponent<MeshFilter>().sharedMesh = km;
            kg.AddComponent<MeshRenderer>().sharedMaterial = kunaiMat;
            kg.transform.localScale = Vector3.one * Kunai.Scale;
            actor.kunai = kg.transform;
            actor.slash = SlashArm.Make(actor.Find);
            pool.Add(actor);
            // Inactive until Play configures it.
            go.SetActive(false);
            return actor;
        }

        private Transform Find(string s)
        {
            // Bones on the clone rig carry this name prefix.
            var n = "itc00t0 " + s;
            foreach (var b in bones) if (b.name == n) return b;
            return null;
        }

        public static CloneActor Play(CloneSpec s)
        {
            var c = Get();
            if (!c) return null;
            var a = c.anim;
            c.clip = a ? a.GetClip(s.clip) : null;
            if (!c.clip)
            {
                Plugin.Log.LogWarning("ITACHI_CLONE missing clip " + s.clip);
                // The actor stays idle in the pool. An actor stolen from the oldest clone is
                // already finished.
                return null;
            }
            c.sp = s;
            Rigs.Wear(c.rig, s.skin);
            c.gameObject.SetActive(true);
            c.Busy = true;
            c.burst = false;
            c.revealed = false;
            c.contacted = false;
            c.outBurst = false;
            c.t0 = Time.time;
            // a clone's life is where it stands in the clip, never travel
            c.endT = s.hitIn + s.follow;
            c.pausedDone = 0f;
            c.pauseFrom = c.pauseUntil = -1f;
            if (c.slash != null)
            {
                c.slash.End();
                c.slash.roll = s.roll;
                c.slash.hitT = s.hitIn;
                c.slash.followT = SlashArm.FollowTime * s.scale;
                // Keeps the slash arm held a second past the cut, longer than the clone itself
                // lasts.
                c.slash.holdUntil = c.endT + 1f;
                c.slash.scale = s.scale;
                c.slash.aim = s.aim;
                c.slash.windMul = s.windMul;
                c.slash.ribbon = true;
            }
            c.kunai.gameObject.SetActive(s.kunai);
            c.transform.SetPositionAndRotation(s.from, s.facing);
            // Poses at age 0 now, so the first rendered frame is not the rig's rest pose.
            c.Pose(0f);
            // a fixed split, not an arrival race: the stream is the cut's own
            // origin burst, the convergence is the cluster the decoy forms from
            int streamN = s.streamCrows ? s.crows / 2 : 0;
            // Crows take at least 0.09 s and arrive 5% after the body finishes forming.
            float formT = Mathf.Max(0.09f, s.form * 1.05f);
            // Both flocks aim where the body will stand once formed, not where it starts.
            if (streamN > 0) Crows.Stream(s.crowFrom, c.PathAt(s.form), streamN, formT, s.seed + 3);
            Crows.Converge(c.PathAt(s.form), s.convergeR, s.crows - streamN, formT, s.seed);
            return c;
        }

        /// <summary>
        /// Elapsed time of the current pause, capped at pauseUntil. Once over, it holds constant
        /// until the next Pause folds it into pausedDone.
        /// </summary>
        private float PauseNow => pauseFrom < 0f ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom;

        // animation time, which stops while his clock is held
        private float Age => Time.time - t0 - pausedDone - PauseNow;

        public void Pause(float s)
        {
            // A pause requested during another is ignored, not extended.
            if (Time.time < pauseUntil) return; // one on the body already
            pausedDone += PauseNow;
            pauseFrom = Time.time;
            pauseUntil = Time.time + s;
        }

        // where the blade is: the tip of a posed slash, otherwise the hand,
        // otherwise a point above the clone
        public Vector3 StrikePoint
        {
            get
            {
                return slash != null && sp != null && sp.slash && slash.Posed
                    ? slash.BladeTip
                    : !hand ? transform.position + Vector3.up : hand.position;
            }
        }

        // travel, written as a curve because the beat is authored as a curve
        private Vector3 PathAt(float age)
        {
            // t spans 0..1 over the clone's whole life.
            var t = Mathf.Clamp01(age / Mathf.Max(0.01f, endT));
            var e = t * t * (3f - 2f * t);
            if (sp.pathHit >= 0f)
            {
                var h = Mathf.Clamp01(sp.hitIn / Mathf.Max(0.01f, endT));
                // Piecewise: Ease reaches pathHit exactly at hitIn, then an ease-out covers the
                // rest to 1. Halfway to the hit is 0.39 of pathHit.
                e = t <= h
                    ? sp.pathHit * Ease(t / Mathf.Max(0.001f, h)) // advance: reach the contact
                    : Mathf.Lerp(sp.pathHit, 1f, 1f - Mathf.Pow(1f - (t - h) / Mathf.Max(0.001f, 1f - h), 2f)); // withdraw: deceleration
            }
            return Vector3.Lerp(sp.from, sp.to, e);
        }

        /// <summary>
        /// Ease(0) = 0 and Ease(1) = 1, with a start slope of 0.55, so the advance starts slow.
        /// </summary>
        private static float Ease(float x) { return x * (0.55f + 0.45f * x); }

        // age is seconds of animation; the frame is clamped to the clip's
        // start, hit and end frames
        private void Pose(float age)
        {
            float f;
            if (age <= sp.hitIn)
            {
                // the release is a snap: the wind-up reads as pulled, and the
                // contact arrives quickly instead of easing into the hit
                var u = Mathf.Clamp01(age / Mathf.Max(0.01f, sp.hitIn));
                // The curve 1 − (1−u)²(1 − 0.35u) gives u 0.5 → 0.79, so most of the frame range
                // to the hit passes early.
                f = Mathf.Lerp(sp.startF, sp.hitF, 1f - (1f - u) * (1f - u) * (1f - 0.35f * u));
            }
            else
            {
                var u = Mathf.Clamp01((age - sp.hitIn) / Mathf.Max(0.01f, endT - sp.hitIn));
                // Ease-out from the hit frame to the end frame.
                f = Mathf.Lerp(sp.hitF, sp.endF, u * (2f - u));
            }
            var p = rig.localPosition;
            var r = rig.localRotation;
            // Sampling can move and rotate the rig root. Its local pose is restored so only the
            // clone transform places the body.
            clip.SampleAnimation(rig.gameObject, f / 30f);
            rig.localPosition = p;
            rig.localRotation = r;
            transform.SetPositionAndRotation(PathAt(age), sp.facing);
            if (sp.slash && slash != null) slash.Apply(sp.facing, age);
            var form = Mathf.Max(0.05f, sp.form);
            // Reveal starts at RevealFrom of form time. Form 0.5 s starts it at 0.1 s.
            var from = form * RevealFrom;
            // visible from the moment the body starts resolving until just
            // past the cut
            var vis = age >= from && age <= endT + OutTime;
            // Fade ramps in from the reveal to the form time, holds at 1 to endT, then ramps out
            // over OutTime.
            var f01 = age < form
                ? Mathf.SmoothStep(0f, 1f, (age - from) / Mathf.Max(0.02f, form - from))
                : age <= endT
                    ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, (age - endT) / Mathf.Max(0.02f, OutTime));
            if (vis && !revealed)
            {
                revealed = true;
            }
            var k = Mathf.Clamp01(f01);
            for (var i = 0; i < rends.Length; i++)
            {
                var rr = rends[i];
                if (!rr) continue;
                // Renderers below 2% fade are switched off rather than drawn near-invisible.
                rr.enabled = vis && k > 0.02f;
                if (!rr.enabled) continue;
                mpb.Clear();
                mpb.SetFloat("_Fade", k);
                mpb.SetColor("_Color", baseCol[i]);
                rr.SetPropertyBlock(mpb);
            }
            // The kunai appears only past 35% fade, after the body is mostly formed.
            if (kunai) kunai.gameObject.SetActive(sp.kunai && vis && k > 0.35f);
            if (sp.kunai && sp.thrust)
            {
                var aimed = sp.aim.has && sp.aim.Live;
                // without a live target the aim point only names where, not
                // how high: the blade stays level with the hand
                var tgt = aimed ? sp.aim.Surface(hand ? hand.position : transform.position) : sp.aim.point;
                if (!aimed) tgt.y = hand ? hand.position.y : tgt.y;
                // A target is always passed, so the thrust leans toward the aim point whenever
                // it's in front.
                Kunai.PoseThrust(fore, hand, k1, k4, kunai, tgt, true);
            }
            else if (sp.kunai) Kunai.Pose(hand, k1, k4, kunai);
        }

        private void LateUpdate()
        {
            if (!Busy) return;
            var age = Age;
            Pose(age);
            // The cut happens once per play, on the first frame past hitIn in paused-aware time.
            if (!contacted && age >= sp.hitIn) { contacted = true; Contact(); }
            if (!burst && age > endT)
            {
                burst = true;
                // no departure travel: the burst stays where the body did
                Crows.Burst(transform.position + Vector3.up * 0.4f, sp.crows,
                    transform.forward * 0.3f + Vector3.up * 0.3f, sp.seed + 7);
                // Burst and wing sound happen once, at endT, while the body is still fading out.
                Snd.Sfx("Wing", gameObject);
            }
            if (age > endT + OutTime) Finish();
        }

        // their contact cut, placed where the animation put them
        private void Contact()
        {
            if (sp.aim.has && sp.aim.Live)
            {
                var hp = StrikePoint;
                var target = sp.aim.Surface(hp);
                // a foe out of reach of the blade takes no cut
                if ((target - hp).magnitude > ContactReach) return;
                var cam = Fx.Cam();
                // Nudges the cut 0.12 toward the camera, in front of the surface point.
                if (cam) target += (cam.transform.position - target).normalized * 0.12f;
                ItachiFx.Cut(target, sp.roll, CutSize, 0.16f);
                ItachiFx.Impact(target, false, sp.seed + 41);
                Snd.Sfx("KunaiHit", gameObject);
                Contacts++;
            }
        }

        /// <summary>
        /// Ends without a crow burst. This is what Get relies on to reuse a clone mid-action.
        /// </summary>
        public void Finish()
        {
            Busy = false;
            if (slash != null) slash.End();
            if (gameObject) gameObject.SetActive(false);
        }
    }
}
