/*
 * Builds the character rig once per family as an inactive template and clones it for each
 * Instantiate. The template holds bones, skinned meshes for the default and optional casual skins,
 * legacy clips and face outlines. Base materials are cached by texture name and take the current
 * Ramp and Tint when created. CheckRamp and ApplyTint push later changes to cached ones. Clone and
 * dither variants are derived copies cached per source material. PropMesh builds unskinned meshes
 * that share the same base materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItachiMod {
    public static class Rigs {
        public const string Family = "I2";

        public const string CasualModel = "Casual";

        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// A negative Ramp means use the shader's own default. DefaultRamp's -9 marks it unread
        /// until the first material with _RampInfo is made. appliedRamp starts at -1, so the first
        /// CheckRamp applies Ramp=1.
        /// </summary>
        public static float Ramp = 1f;
        public static float DefaultRamp = -9f;
        private static float appliedRamp = -1f;
        public static Color Tint = new Color(1.00f, 0.90f, 0.82f);

        static readonly Dictionary<Material, Material> cloneMats = new Dictionary<Material, Material>();
        public static Color CloneTint = new Color(0.90f, 0.90f, 0.97f);
        public static float CloneRim = 1.4f;
        public static float CloneRimPower = 3.2f;
        public static Color RimColor = new Color(0.62f, 0.68f, 0.86f);

        /// <summary>
        /// Pupil mesh UVs are scaled about IrisCentre. With 0.8, u=0.75 becomes 0.5+0.25*0.8 = 0.7.
        /// </summary>
        public static float PupilScale = 0.80f;
        public static readonly Vector2 IrisCentre = new Vector2(0.5f, 0.5f);

        static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);

        static Quaternion Q(float[] a) => new Quaternion(a[0], a[1], a[2], a[3]);

        public static Material Mat(string texture) {
            // A null texture maps to the key "", so all such meshes share one material.
            string key = texture ?? "";
            if (materials.TryGetValue(key, out Material m)) { return m; }
            Shader s = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
            m = new Material(s);
            // Textures whose name contains "eye" stay white with specular 0.2. All others get Tint
            // and 0.06. Culling is turned off so both faces render.
            bool isEye = texture != null && texture.Contains("eye");
            m.color = isEye ? Color.white : Tint;
            if (m.HasProperty("_Cull")) {
                m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }

            if (m.HasProperty("_SpecularStrength")) {
                m.SetFloat("_SpecularStrength", isEye ? 0.2f : 0.06f);
            }
            Texture2D tex = Media.Texture(texture);
            if (tex) { m.mainTexture = tex; }

            // The shader default is recorded once, from the first material exposing _RampInfo.
            if (DefaultRamp < -1f && m.HasProperty("_RampInfo")) {
                DefaultRamp = m.GetFloat("_RampInfo");
                Plugin.Log.LogInfo("ITACHI_LOOK shader default _RampInfo=" + DefaultRamp + " using " + Ramp);
            }
            if (Ramp >= 0f && m.HasProperty("_RampInfo")) { m.SetFloat("_RampInfo", Ramp); }

            materials[key] = m;
            return m;
        }

        public static void CheckRamp() {
            // No-op unless Ramp changed since the last call. A negative Ramp falls back to the
            // recorded default, or 0 if none was read. Only base and dither materials are updated,
            // not clone materials.
            if (Ramp == appliedRamp) { return; }
            appliedRamp = Ramp;
            float rv = Ramp >= 0f ? Ramp : (DefaultRamp > -1f ? DefaultRamp : 0f);
            foreach (var kv in materials) {
                if (kv.Value && kv.Value.HasProperty("_RampInfo")) { kv.Value.SetFloat("_RampInfo", rv); }
            }
            foreach (var kv in ditherMats) {
                if (kv.Value && kv.Value.HasProperty("_RampInfo")) { kv.Value.SetFloat("_RampInfo", rv); }
            }
            Plugin.Log.LogInfo("ITACHI_LOOK _RampInfo=" + rv);
        }

        public static void ApplyTint(Color c) {
            Tint = c;
            foreach (var kv in materials) {
                // Eye materials keep their white colour. Materials created later pick up Tint
                // through Mat.
                if (kv.Value && !kv.Key.Contains("eye")) { kv.Value.color = c; }
            }
        }

        static Texture2D rimRamp;
        /// <summary>
        /// A 64x4 clamped gradient from black to RimColor, squared so the rim brightens late.
        /// Example: x=32 gives t≈0.508, about 26% of RimColor. It is built once, so later RimColor
        /// changes do not reach it.
        /// </summary>
        static Texture2D RimRamp {
            get {
                if (rimRamp) { return rimRamp; }
                rimRamp = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var c = new Color[256];
                for (int y = 0; y < 4; y++) {
                    for (int x = 0; x < 64; x++) {
                        float t = x / 63f;
                        c[y * 64 + x] = Color.Lerp(Color.black, RimColor, t * t);
                    }
                }
                rimRamp.SetPixels(c);
                rimRamp.Apply();
                return rimRamp;
            }
        }

        public static Material CloneMat(Material src) {
            if (!src) { return src; }
            // Cached per source. A destroyed cached copy fails the truth test and is rebuilt.
            if (cloneMats.TryGetValue(src, out Material m) && m) { return m; }
            m = new Material(src);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) { m.SetFloat("_DitherOn", 1f); }
            if (m.HasProperty("_Fade")) { m.SetFloat("_Fade", 1f); }
            bool isEye = src.mainTexture != null && src.mainTexture.name.Contains("eye");
            if (!isEye) {
                // Non-eye colour is multiplied channel by channel by CloneTint, with alpha forced
                // to 1.
                m.color = new Color(src.color.r * CloneTint.r, src.color.g * CloneTint.g, src.color.b * CloneTint.b, 1f);
            }
            // Rim emission is only set up when CloneRim is positive and the shader has
            // _FresnelBoost. The other properties are each checked before use.
            if (CloneRim > 0f && m.HasProperty("_FresnelBoost")) {
                m.EnableKeyword("FRESNEL_EMISSION");
                if (m.HasProperty("_FEON")) { m.SetFloat("_FEON", 1f); }
                if (m.HasProperty("_FresnelRamp")) { m.SetTexture("_FresnelRamp", RimRamp); }
                if (m.HasProperty("_FresnelPower")) { m.SetFloat("_FresnelPower", CloneRimPower); }
                m.SetFloat("_FresnelBoost", CloneRim);
                if (m.HasProperty("_FresnelMask")) { m.SetTexture("_FresnelMask", Texture2D.whiteTexture); }
            }
            cloneMats[src] = m;
            return m;
        }

        static readonly Dictionary<Material, Material> ditherMats = new Dictionary<Material, Material>();
        static readonly HashSet<Material> ditherSet = new HashSet<Material>();
        public static Material DitherMat(Material src) {
            // ditherSet holds the copies made here, so passing one back returns it unchanged
            // instead of copying a copy.
            if (!src || ditherSet.Contains(src)) { return src; }
            if (ditherMats.TryGetValue(src, out Material m) && m) { return m; }
            m = new Material(src);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) { m.SetFloat("_DitherOn", 1f); }
            if (m.HasProperty("_Fade")) { m.SetFloat("_Fade", 1f); }
            ditherSet.Add(m);
            ditherMats[src] = m;
            return m;
        }

        public static void Wear(Transform rig, int skin) {
            if (!rig) { return; }
            Transform black = rig.Find("Skin0");
            Transform casual = rig.Find("Skin1");
            // Skin0 shows unless the casual skin is chosen and Skin1 exists. SetActive is only
            // called when the state actually differs.
            bool useCasual = skin == CharVisual.CasualSkin && casual != null;
            if (black != null && black.gameObject.activeSelf == useCasual) { black.gameObject.SetActive(!useCasual); }
            if (casual != null && casual.gameObject.activeSelf != useCasual) { casual.gameObject.SetActive(useCasual); }
        }

        public static GameObject Instantiate(Transform parent) {
            // The template is built on first use, kept inactive and survives scene loads. Clones
            // copy that inactive state, so the caller must activate them.
            if (!templates.TryGetValue(Family, out GameObject template)) {
                template = Make(Family);
                template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template);
                templates[Family] = template;
            }
            GameObject go = UnityEngine.Object.Instantiate(template, parent, false);
            go.name = "ItachiRig_" + Family;
            return go;
        }

        static GameObject Make(string family) {
            ModelData data = Media.Model(family);
            GameObject root = new GameObject("ItachiRig_" + family);
            Animation anim = root.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            // Every bone object is created before parenting, so a parent index may point anywhere
            // in the list. Index -1 parents to the root.
            Transform[] bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++) {
                BoneData b = data.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }

            GameObject skin0 = new GameObject("Skin0");
            skin0.transform.SetParent(root.transform, false);
            foreach (MeshData mesh in data.meshes) { BuildMesh(mesh, skin0.transform, bones, root.transform); }

            // Casual meshes are bound to the same bone array, so their bone indices must match the
            // family's bones. Skin1 starts hidden.
            if (Media.HasModel(CasualModel)) {
                GameObject skin1 = new GameObject("Skin1");
                skin1.transform.SetParent(root.transform, false);
                foreach (MeshData mesh in Media.Model(CasualModel).meshes) { BuildMesh(mesh, skin1.transform, bones, root.transform); }
                skin1.SetActive(false);
            }
            BuildClips(data, anim, bones);
            HullOutline.Add(root, "_kao_0", HullOutline.FaceWidth);
            HullOutline.Add(root, "_kao_1", HullOutline.FaceWidth);
            return root;
        }

        static void BuildClips(ModelData data, Animation anim, Transform[] bones) {
            // Builds each bone's path relative to the root by walking up parents. A bone hand
            // under arm under spine gets "spine/arm/hand".
            string[] path = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                string p = data.bones[i].name;
                int parent = data.bones[i].parent;
                while (parent >= 0) { p = data.bones[parent].name + "/" + p; parent = data.bones[parent].parent; }
                path[i] = p;
            }
            foreach (ClipData clip in data.clips) {
                // Clip dow0 loops even when its data does not say so. Other clips clamp on their
                // last frame.
                bool loops = clip.loop || clip.name == "dow0";
                AnimationClip c = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = loops ? WrapMode.Loop : WrapMode.ClampForever };
                // Frames are spread evenly over the duration, so 31 frames over 1s gives 1/30s
                // steps. A single frame uses 1/30s.
                float dt = clip.frames.Length > 1 ? clip.duration / (clip.frames.Length - 1) : 1f / 30f;
                for (int i = 0; i < bones.Length; i++) {
                    // Ten curves per bone: channels 0-2 position, 3-6 rotation x,y,z,w, 7-9 scale.
                    for (int channel = 0; channel < 10; channel++) {
                        Keyframe[] kfs = new Keyframe[clip.frames.Length];
                        bool allSame = true;
                        float first = 0f;
                        for (int f = 0; f < kfs.Length; f++) {
                            PoseData p = clip.frames[f].bones[i];
                            float v = channel < 3 ? p.p[channel] : channel < 7 ? p.q[channel - 3] : p.s[channel - 7];
                            kfs[f] = new Keyframe(f * dt, v);
                            if (f == 0) { first = v; }
                            else if (v != first) { allSame = false; }
                        }
                        // A constant channel with more than two frames collapses to two keys, at 0
                        // and at duration.
                        if (allSame && kfs.Length > 2) { kfs = new[] { kfs[0], new Keyframe(clip.duration, first) }; }
                        for (int f = 0; f < kfs.Length; f++) {
                            // Tangents are the straight slopes to the neighbouring keys, giving
                            // near-linear motion. End tangents are 0, and time gaps are floored at
                            // 1e-4.
                            kfs[f].inTangent = f > 0 ? (kfs[f].value - kfs[f - 1].value) / Mathf.Max(1e-4f, kfs[f].time - kfs[f - 1].time) : 0f;
                            kfs[f].outTangent = f + 1 < kfs.Length ? (kfs[f + 1].value - kfs[f].value) / Mathf.Max(1e-4f, kfs[f + 1].time - kfs[f].time) : 0f;
                        }
                        string prop = channel < 3 ? "localPosition." + "xyz"[channel] : channel < 7 ? "localRotation." + "xyzw"[channel - 3] : "localScale." + "xyz"[channel - 7];
                        c.SetCurve(path[i], typeof(Transform), prop, new AnimationCurve(kfs));
                    }
                }
                // Flips quaternion key signs where needed so rotations do not spin the long way
                // round between frames.
                c.EnsureQuaternionContinuity();
                anim.AddClip(c, clip.name);
            }
        }

        public static Mesh PropMesh(string model, int index, out Material mat) {
            ModelData data = Media.Model(model);
            // An out-of-range index is clamped to the first or last mesh.
            MeshData d = data.meshes[Mathf.Clamp(index, 0, data.meshes.Length - 1)];
            int vc = d.v.Length / 3;
            Mesh mesh = new Mesh { name = "Itachi_" + d.name };
            Vector3[] v = new Vector3[vc], n = new Vector3[vc];
            Vector2[] uv = new Vector2[vc];
            for (int k = 0; k < vc; k++) {
                v[k] = new Vector3(d.v[k * 3], d.v[k * 3 + 1], d.v[k * 3 + 2]);
                n[k] = new Vector3(d.n[k * 3], d.n[k * 3 + 1], d.n[k * 3 + 2]);
                uv[k] = new Vector2(d.uv[k * 2], d.uv[k * 2 + 1]);
            }
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = d.tri;
            mesh.RecalculateBounds();
            mat = Mat(d.texture);
            return mesh;
        }

        static void BuildMesh(MeshData d, Transform parent, Transform[] bones, Transform root) {
            GameObject go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
            // The 32-bit index format allows meshes with more than 65535 vertices.
            Mesh mesh = new Mesh { name = "Itachi_" + d.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            int vc = d.v.Length / 3;
            Vector3[] v = new Vector3[vc], n = new Vector3[vc];
            Vector2[] uv = new Vector2[vc];
            BoneWeight[] bw = new BoneWeight[vc];
            bool isPupil = d.name.Contains("eye_l_") || d.name.Contains("eye_r_");
            for (int k = 0; k < vc; k++) {
                v[k] = new Vector3(d.v[k * 3], d.v[k * 3 + 1], d.v[k * 3 + 2]);
                n[k] = new Vector3(d.n[k * 3], d.n[k * 3 + 1], d.n[k * 3 + 2]);
                uv[k] = new Vector2(d.uv[k * 2], d.uv[k * 2 + 1]);
                if (isPupil && PupilScale != 1f) {
                    uv[k] = IrisCentre + (uv[k] - IrisCentre) * PupilScale;
                }
                // Four influences per vertex, read from flat bi and bw arrays with a stride of 4.
                bw[k] = new BoneWeight {
                    boneIndex0 = d.bi[k * 4], boneIndex1 = d.bi[k * 4 + 1], boneIndex2 = d.bi[k * 4 + 2], boneIndex3 = d.bi[k * 4 + 3],
                    weight0 = d.bw[k * 4], weight1 = d.bw[k * 4 + 1], weight2 = d.bw[k * 4 + 2], weight3 = d.bw[k * 4 + 3]
                };
            }
            mesh.vertices = v;
            mesh.normals = n;
            mesh.uv = uv;
            mesh.triangles = d.tri;
            mesh.boneWeights = bw;
            // Bind poses are taken from the bones' current placement, which Make has just set to
            // the rest pose. The rest pose therefore is the bind pose.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = bones[0];
            // Skinning updates even off screen, and the bounds are fixed: 6 units wide, centred 1
            // unit up from the root bone.
            smr.updateWhenOffscreen = true;
            smr.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);
            smr.sharedMaterial = Mat(d.texture);
        }
    }
}
