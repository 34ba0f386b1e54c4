// Stand-in for UnityEngine's Mesh, MeshFilter, renderers, Light and Camera (engine not available here): plain holders
// that keep what is set and give it back; mesh bounds are computed for real. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
        public Vector2[] uv { get => Copy(m_Uv); set => m_Uv = Copy(value); }
        public Color32[] colors32
        {
            get { var a = new Color32[m_Colors.Length]; for (int i = 0; i < a.Length; i++) a[i] = m_Colors[i]; return a; }
            set { m_Colors = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < m_Colors.Length; i++) m_Colors[i] = value[i]; }
        }
        public BoneWeight[] boneWeights { get => Copy(m_BoneWeights); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(m_Bindposes); set => m_Bindposes = Copy(value); }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                subMeshes = new List<int[]>(subMeshes);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                if (value >= 0 && value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { subMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        /// <summary>
        /// Only channel 0 is kept here, and UVs given for any other channel are dropped. In Unity,
        /// channels 1 to 7 hold separate UV sets (uv2 to uv8).
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_Uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            subMeshes = new List<int[]>(subMeshes);   // copy on write: an instantiated mesh may share the list
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The body is empty here. In Unity this call only hints that the mesh will be updated
        /// often, so ignoring it leaves the stored data as it would be.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0];
            m_Colors = new Color[0]; m_BoneWeights = new BoneWeight[0];
            subMeshes = new List<int[]> { new int[0] }; bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) sharedMaterials = new[] { value }; else m_Materials[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock { values = new Dictionary<string, object>(properties.values) };
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values = m_Block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(m_Block.values);
        }
        public bool HasPropertyBlock() => m_Block != null;

        internal virtual Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds { get => m_Local ?? (RenderMesh ? RenderMesh.bounds : default); set => m_Local = value; }
        Bounds? m_Local;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh RenderMesh => sharedMesh;
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public void Clear() { }     // no trail points are recorded here
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// Nothing in this stub ever invokes this delegate, because no camera renders. In Unity it
        /// is called before each camera culls.
        /// </summary>
        public static CameraCallback onPreCull;
        static readonly List<Camera> enabledCameras = new List<Camera>();

        void OnEnable() { if (!enabledCameras.Contains(this)) enabledCameras.Add(this); }
        void OnDisable() => enabledCameras.Remove(this);

        // The first enabled camera tagged "MainCamera"; null when there is none.
        public static Camera main => enabledCameras.Find(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }
}
