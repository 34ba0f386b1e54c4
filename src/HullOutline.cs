using UnityEngine;

namespace ItachiMod
{
    // Inverted-hull outline: each skinned mesh whose name holds the fragment gets a copy pushed
    // out along its normals and drawn flat black with its front faces culled, so only the rim
    // around the real surface shows. The copy skins against the same bones and is named
    // "<mesh>_outline", which is how the clone and illusion views find and hide it.
    public static class HullOutline
    {
        /// Shell thickness for the face, in model units (metres at scale 1).
        public static float FaceWidth = 0.003f;
        static Material mat;

        static Material Mat
        {
            get
            {
                if (mat) return mat;
                mat = Fx.Transparent();
                mat.mainTexture = Texture2D.whiteTexture;
                mat.SetColor("_TintColor", new Color(0f, 0f, 0f, 1f));
                mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
                return mat;
            }
        }

        public static void Add(GameObject root, string meshNameFragment, float width)
        {
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh src = smr.sharedMesh;
                if (!src || !smr.name.Contains(meshNameFragment) || smr.name.EndsWith("_outline")) continue;
                Vector3[] v = src.vertices, n = src.normals;
                // Offsets are made in bind space, so the shell keeps its width as the bones move.
                if (n.Length == v.Length)
                    for (int i = 0; i < v.Length; i++) v[i] += n[i] * width;
                var shell = new Mesh { name = src.name + "_outline", indexFormat = src.indexFormat };
                shell.vertices = v;
                shell.triangles = src.triangles;
                shell.boneWeights = src.boneWeights;
                shell.bindposes = src.bindposes;
                shell.RecalculateBounds();

                var go = new GameObject(smr.name + "_outline");
                // A sibling of the source, so it shows and hides with its outfit.
                go.transform.SetParent(smr.transform.parent, false);
                go.transform.localPosition = smr.transform.localPosition;
                go.transform.localRotation = smr.transform.localRotation;
                go.transform.localScale = smr.transform.localScale;
                var o = go.AddComponent<SkinnedMeshRenderer>();
                o.sharedMesh = shell;
                o.bones = smr.bones;
                o.rootBone = smr.rootBone;
                o.updateWhenOffscreen = smr.updateWhenOffscreen;
                o.localBounds = smr.localBounds;
                o.sharedMaterial = Mat;
                o.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                o.receiveShadows = false;
            }
        }
    }
}
