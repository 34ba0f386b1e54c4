using RoR2;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>Position, rotation and scale of one bone.</summary>
    [System.Serializable] public class PoseData { public float[] p, q, s; }

    /// <summary>
    /// One bone: its name, the index of its parent bone (or -1) and its rest pose.
    /// </summary>
    [System.Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }

    /// <summary>
    /// A skinned mesh as flat arrays. Fields stay public because Unity's serializer reads the
    /// public fields of a Serializable class.
    /// </summary>
    [System.Serializable]
    public class MeshData
    {
        public string name, texture;
        public float[] color;        // rgba tint
        public float[] v, n, uv;     // per-vertex positions, normals and uvs
        public float[] bw;           // skin weights
        public int[] bi;             // skin bone indices
        public int[] tri;            // triangle indices
    }

    /// <summary>All bones, one frame.</summary>
    [System.Serializable] public class FrameData { public PoseData[] bones; }
}
