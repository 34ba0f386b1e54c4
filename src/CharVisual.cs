using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>
    /// The per-body visual: the pack's rig drawn in place of Commando's meshes, posed by hand every
    /// frame from the legacy clips (idle, run and air loops, then the gesture a skill plays),
    /// followed by the procedural layers (gesture tweaks, slash arm, kick aim, kunai).
    /// Runs before PointPose (1140) and FingerPose (1150), which refine the arm and fingers on top.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class CharVisual : MonoBehaviour
    {
        // Skin ids: 0 the Akatsuki cloak (the rig's Skin0), 1 the casual outfit (Skin1), the order
        // of SharedSkins.
        public const int AkatsukiSkin = 0, CasualSkin = 1;
        /// <summary>
        /// One pair for the body and the display alike; their references point into the body's
        /// model and SkinDef.Apply maps them onto the display by path.
        /// </summary>
        public static SkinDef[] SharedSkins;
        /// <summary>
        /// Loadout skin index to skin id. InstallRules rebuilds it from the body's final skin list;
        /// a skin another mod adds shows the Akatsuki rig under its own changes.
        /// </summary>
        public static int[] SkinOrder = { AkatsukiSkin, CasualSkin };
        /// <summary>
        /// The casual outfit is the young Itachi, so it takes the kid lines.
        /// </summary>
        public static bool IsKid(int skinId) { return skinId == CasualSkin; }

        const string Prefix = "itc00t0 ";
        const float Fps = 30f;
        // metres of travel per run cycle
        const float Stride = 2.4f;

        public bool isDisplay;
        public Transform Presentation;
        public Animation Anim;
        public Transform Mouth;
        public bool Dying;
        public int ShownSkin { get; private set; }

        public Gesture Gest;
        // the strike gesture the slash arm and kick aim time themselves on
        public Gesture StrikeGest;
        public SlashArm Slash;
        public KickAim Kick;
        public GameObject KunaiObj;
        // Time.time until which the kunai shows in the right hand
        public float KunaiUntil;

        CharacterBody body;
        ItachiRemoteMotion motion;
        ModelSkinController skins;
        int wornSkin = -1;
        // Built on first use by this instance, so a clone (whose fields still point at the
        // prefab's lists) builds its own.
        int cachedBy;
        Transform cachedFor;
        Dictionary<string, Transform> map;
        Transform[] bones;
        bool[] upper;
        Quaternion[] restQ;
        Vector3[] P, p2;
        Quaternion[] Q, q2;
        float idleT, runPhase, runW, airW;
        // the gesture being replaced fades under the new one, held at the weight it had
        Gesture prev;
        float prevW, prevLegs;
        float gestBlend, gestLegs, endAt = -1f, endFade, endFrom;

        public static CharVisual Find(CharacterBody b)
        {
            if (!b) return null;
            var ml = b.modelLocator ? b.modelLocator : b.GetComponent<ModelLocator>();
            var v = ml && ml.modelTransform ? ml.modelTransform.GetComponent<CharVisual>() : null;
            return v ? v : null;
        }

        /// <summary>
        /// Replaces the model's meshes with the rig and makes the model's skins the shared pair.
        /// The first non-display call owns the skins' references.
        /// </summary>
        public static CharVisual Build(GameObject modelRoot, bool isDisplay)
        {
            foreach (var r in modelRoot.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(r);
            var v = modelRoot.GetComponent<CharVisual>();
            if (!v) v = modelRoot.AddComponent<CharVisual>();
            v.isDisplay = isDisplay;
            var rig = Rigs.Instantiate(modelRoot.transform);
            rig.SetActive(true);
            v.Presentation = rig.transform;
            v.Anim = rig.GetComponent<Animation>();
            // The clips are sampled by hand, never played.
            if (v.Anim) { v.Anim.Stop(); v.Anim.enabled = false; }
            var head = v.Bone("head");
            if (head)
            {
                // Set at the rest pose: in front of the face, a little above the head joint.
                v.Mouth = new GameObject("ItachiMouth").transform;
                v.Mouth.SetParent(head, false);
                v.Mouth.position = head.position + rig.transform.forward * 0.09f + rig.transform.up * 0.05f;
            }

            if (SharedSkins == null)
                SharedSkins = new[] { Skin("ITACHI_SKIN_AKATSUKI", "Skin0", modelRoot), Skin("ITACHI_SKIN_CASUAL", "Skin1", modelRoot) };
            var msc = modelRoot.GetComponent<ModelSkinController>();
            if (!msc) msc = modelRoot.AddComponent<ModelSkinController>();
            msc.skins = SharedSkins.ToArray();
            var cm = modelRoot.GetComponent<CharacterModel>();
            if (cm) cm.baseRendererInfos = Infos(rig.transform.Find("Skin0"));
            return v;
        }

        static SkinDef Skin(string token, string outfit, GameObject modelRoot)
        {
            var s = ScriptableObject.CreateInstance<SkinDef>();
            s.name = token;
            s.nameToken = token;
            s.icon = Media.Icon(token.ToLowerInvariant());
            s.rootObject = modelRoot;
            // The outfit's renderers become the model's, so overlays and hiding reach the one shown.
            var t = modelRoot.transform.Find("ItachiRig_" + Rigs.Family + "/" + outfit);
            s.rendererInfos = Infos(t ? t : modelRoot.transform.Find("ItachiRig_" + Rigs.Family + "/Skin0"));
            return s;
        }

        static CharacterModel.RendererInfo[] Infos(Transform outfit)
        {
            if (!outfit) return new CharacterModel.RendererInfo[0];
            // Outline shells are listed too, so hiding the model hides them; each keeps its own shadow setting.
            return outfit.GetComponentsInChildren<Renderer>(true)
                .Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial, defaultShadowCastingMode = r.shadowCastingMode })
                .ToArray();
        }

        /// <summary>
        /// Run once the game has loaded: maps each loadout skin of the body to a skin id, now that
        /// every mod has added its skins.
        /// </summary>
        public static void InstallRules()
        {
            var ml = Plugin.Body ? Plugin.Body.GetComponent<ModelLocator>() : null;
            var msc = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ModelSkinController>() : null;
            if (!msc || SharedSkins == null) return;
            SkinOrder = msc.skins.Select(s => Mathf.Max(0, System.Array.IndexOf(SharedSkins, s))).ToArray();
            Plugin.Log.LogInfo("ITACHI_SKINS order=" + string.Join(",", SkinOrder));
        }

        /// <summary>A rig bone by its bare name ("r hand"), or a real null.</summary>
        public Transform Bone(string name)
        {
            Cache();
            if (map == null) return null;
            Transform t;
            if (!map.TryGetValue(Prefix + name, out t)) map.TryGetValue(name, out t);
            return t ? t : null;
        }

        public Vector3 Chest()
        {
            var c = Bone("spine1") ?? Bone("spine");
            return c ? c.position : transform.position + transform.up * 1.2f;
        }

        /// <summary>
        /// Starts g now and fades it in over blend seconds (its own fadeIn by default); a gesture
        /// still playing fades out under it.
        /// </summary>
        public void PlayGesture(Gesture g, float blend = -1f)
        {
            if (g == null) return;
            if (Gest != null && Gest != g) { prev = Gest; prevW = GestWeight(); prevLegs = gestLegs; }
            g.started = Time.time;
            Gest = g;
            gestBlend = blend >= 0f ? blend : g.fadeIn;
            endAt = -1f;
        }

        /// <summary>Fades g out over fade seconds; a gesture already replaced is left alone.</summary>
        public void EndGesture(Gesture g, float fade)
        {
            if (g == null || g != Gest || endAt >= 0f) return;
            endFrom = GestWeight();
            endAt = Time.time;
            endFade = fade;
        }

        float GestWeight()
        {
            if (Gest == null) return 0f;
            if (endAt >= 0f) return endFrom * (1f - Mathf.Clamp01((Time.time - endAt) / Mathf.Max(0.001f, endFade)));
            float w = Mathf.Clamp01(Gest.Age / Mathf.Max(0.001f, gestBlend));
            return w * w * (3f - 2f * w);
        }

        void Start()
        {
            if (!isDisplay && Presentation) Kunai.Attach(this);
        }

        void Cache()
        {
            if (map != null && cachedBy == GetInstanceID() && cachedFor == Presentation) return;
            cachedBy = GetInstanceID();
            cachedFor = Presentation;
            map = null;
            if (!Presentation) return;
            map = new Dictionary<string, Transform>();
            foreach (var t in Presentation.GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(t.name)) map[t.name] = t;
            var data = Media.Model(Rigs.Family).bones;
            bones = data.Select(b => map.TryGetValue(b.name, out var t) ? t : null).ToArray();
            restQ = data.Select(b => new Quaternion(b.rest.q[0], b.rest.q[1], b.rest.q[2], b.rest.q[3])).ToArray();
            // The upper body is the spine and everything under it; the pelvis and legs go with the
            // legs.
            map.TryGetValue(Prefix + "spine", out var spine);
            upper = bones.Select(b => Under(b, spine)).ToArray();
            P = new Vector3[bones.Length]; p2 = new Vector3[bones.Length];
            Q = new Quaternion[bones.Length]; q2 = new Quaternion[bones.Length];
        }

        static bool Under(Transform t, Transform root)
        {
            for (; t && root; t = t.parent) if (t == root) return true;
            return false;
        }

        void LateUpdate()
        {
            if (Dying || !Presentation) return;
            Cache();
            if (bones == null || bones.Length == 0) return;
            Rigs.CheckRamp();
            if (!isDisplay && !body)
            {
                var cm = GetComponent<CharacterModel>();
                body = cm && cm.body ? cm.body : GetComponentInParent<CharacterBody>();
                if (body) motion = ItachiRemoteMotion.For(body);
            }
            Wear();

            float dt = Time.deltaTime;
            bool still = Locomotion(dt);
            Vector3 keepP = Presentation.localPosition;
            Quaternion keepQ = Presentation.localRotation;

            // base: idle, blended into the run, then into the air loop
            idleT += dt;
            if (!Sample("nut0", idleT, P, Q)) Read(P, Q);
            if (runW > 0f && Sample("run0", runPhase * Length("run0"), p2, q2)) Mix(runW, runW);
            if (airW > 0f && Sample("dow0", idleT, p2, q2)) Mix(airW, airW);

            // gestures over it: the replaced one at its held weight, then the current one
            float w = 0f;
            if (prev != null)
            {
                if (Gest == null || Gest.Age >= gestBlend) prev = null;
                else if (Sample(prev.clip, prev.Frame / Fps, p2, q2)) Mix(prevW, prevW * prevLegs);
            }
            if (Gest != null)
            {
                if (endAt < 0f && Gest.Age >= Gest.duration) EndGesture(Gest, Gest.fadeOut);
                w = GestWeight();
                float legsWant = LegsOwned(Gest, still) ? 1f : 0f;
                gestLegs = Mathf.MoveTowards(gestLegs, legsWant, dt / 0.15f);
                if (endAt >= 0f && w <= 0f) { Gest = null; w = 0f; }
                else if (Sample(Gest.clip, Gest.Frame / Fps, p2, q2)) Mix(w, w * gestLegs);
            }
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) { bones[i].localPosition = P[i]; bones[i].localRotation = Q[i]; }
            Presentation.localPosition = keepP;
            Presentation.localRotation = keepQ;

            var fwd = transform.forward; fwd.y = 0f;
            var face = Quaternion.LookRotation(fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward);
            if (Gest != null && w > 0f) Tweaks(Gest, w, face);
            Strike(face, w * gestLegs);
            if (!isDisplay) Kunai.Tick(this);
        }

        void Wear()
        {
            if (!skins) skins = GetComponent<ModelSkinController>();
            int i = skins ? skins.currentSkinIndex : -1;
            ShownSkin = i >= 0 && i < SkinOrder.Length ? SkinOrder[i] : AkatsukiSkin;
            if (ShownSkin == wornSkin) return;
            wornSkin = ShownSkin;
            Rigs.Wear(Presentation, ShownSkin);
        }

        /// <summary>Moves the run and air weights toward the body's motion; true when standing still.</summary>
        bool Locomotion(float dt)
        {
            float speed = 0f;
            bool grounded = true;
            if (motion)
            {
                var vel = motion.Velocity; vel.y = 0f;
                speed = vel.magnitude;
                grounded = motion.Grounded;
            }
            float top = body ? Mathf.Max(1f, body.moveSpeed) : 7f;
            // about a tenth of a second to settle either way
            float k = 1f - Mathf.Exp(-dt * 10f);
            runW = Mathf.Lerp(runW, grounded ? Mathf.Clamp01(speed / top) : 0f, k);
            airW = Mathf.Lerp(airW, grounded ? 0f : 1f, k);
            runPhase = (runPhase + dt * speed / Stride) % 1f;
            return speed < 0.5f && grounded;
        }

        // A gesture takes the legs inside its legs window, and when the body stands still if it
        // asks for the full body then; otherwise the legs keep the locomotion.
        static bool LegsOwned(Gesture g, bool still)
        {
            if (g.legsUntil > g.legsFrom && g.Age >= g.legsFrom && g.Age < g.legsUntil) return true;
            return g.fullBodyWhenStill && still;
        }

        float Length(string clip)
        {
            var c = Anim ? Anim.GetClip(clip) : null;
            return c ? c.length : 1f;
        }

        /// <summary>Samples clip at t seconds into the rig and reads the pose back.</summary>
        bool Sample(string clip, float t, Vector3[] p, Quaternion[] q)
        {
            var st = Anim ? Anim[clip] : null;
            if (!st) return false;
            // Looping clips wrap; the others hold their ends.
            float len = st.clip.length;
            t = st.clip.wrapMode == WrapMode.Loop && len > 0f ? Mathf.Repeat(t, len) : Mathf.Clamp(t, 0f, len);
            st.time = t;
            st.clip.SampleAnimation(Presentation.gameObject, t);
            Read(p, q);
            return true;
        }

        void Read(Vector3[] p, Quaternion[] q)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) { p[i] = bones[i].localPosition; q[i] = bones[i].localRotation; }
        }

        void Mix(float wUpper, float wLower)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                float w = upper[i] ? wUpper : wLower;
                if (w <= 0f) continue;
                P[i] = Vector3.Lerp(P[i], p2[i], w);
                Q[i] = Quaternion.Slerp(Q[i], q2[i], w);
            }
        }

        /// <summary>
        /// The gesture's own adjustments on top of its clip, scaled by its weight: yaw and lean
        /// turn the spine, upright pulls the chest back, headUp returns the head toward its rest
        /// pose on the neck, and guardL raises the left forearm across the chest.
        /// </summary>
        void Tweaks(Gesture g, float w, Quaternion face)
        {
            Vector3 up = Vector3.up, right = face * Vector3.right, fwd = face * Vector3.forward;
            var spine = Bone("spine");
            var chest = Bone("spine1");
            if (spine && g.yawDeg != 0f) spine.rotation = Quaternion.AngleAxis(g.yawDeg * w, up) * spine.rotation;
            if (spine && g.leanDeg != 0f) spine.rotation = Quaternion.AngleAxis(g.leanDeg * w, right) * spine.rotation;
            if (chest && g.uprightDeg != 0f) chest.rotation = Quaternion.AngleAxis(-g.uprightDeg * w, right) * chest.rotation;
            if (g.headUp > 0f)
            {
                int h = System.Array.IndexOf(bones, Bone("head"));
                if (h >= 0) bones[h].localRotation = Quaternion.Slerp(bones[h].localRotation, restQ[h], Mathf.Clamp01(g.headUp) * w);
            }
            if (g.guardL > 0f && chest)
            {
                var target = chest.position + fwd * 0.28f + up * 0.1f + right * 0.05f;
                Ik.TwoBone(Bone("l upperarm"), Bone("l forearm"), Bone("l hand"), target, -right * 0.6f - up * 0.8f, Mathf.Clamp01(g.guardL) * w);
            }
        }

        /// <summary>
        /// The slash arm and kick aim run on the strike gesture's age while it or the one fading
        /// under it is the strike; a new gesture of another kind drops them.
        /// </summary>
        void Strike(Quaternion face, float legWeight)
        {
            if (StrikeGest == null || (StrikeGest != Gest && StrikeGest != prev))
            {
                if (Slash != null) Slash.End();
                StrikeGest = null; Slash = null; Kick = null;
                return;
            }
            float age = StrikeGest.Age;
            if (Slash != null) Slash.Apply(face, age);
            if (Kick != null)
            {
                Kick.feetY = body ? body.footPosition.y : transform.position.y;
                Kick.Apply(face, age, StrikeGest == Gest ? legWeight : 0f);
            }
        }
    }
}
