// Stand-in for UnityEngine's materials, shaders, textures, sprites and render textures (engine not available here):
// plain holders that keep what is set and give it back. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    // Order-2 spherical harmonics, 9 coefficients per colour channel, evaluated with the real SH basis.
    public struct SphericalHarmonicsL2
    {
        float[] c;
        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set { c = c == null ? new float[27] : (float[])c.Clone(); c[rgb * 9 + coefficient] = value; }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                Vector3 d = directions[i].normalized;
                float x = d.x, y = d.y, z = d.z;
                float[] b = { 0.282095f, 0.488603f * y, 0.488603f * z, 0.488603f * x, 1.092548f * x * y, 1.092548f * y * z,
                              0.315392f * (3f * z * z - 1f), 1.092548f * x * z, 0.546274f * (x * x - y * y) };
                float r = 0f, g = 0f, bl = 0f;
                for (int k = 0; k < 9; k++) { r += this[0, k] * b[k]; g += this[1, k] * b[k]; bl += this[2, k] * b[k]; }
                results[i] = new Color(r, g, bl, 1f);
            }
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Shadowmap, RGB565, ARGB4444, ARGB1555, Default, ARGB2101010, DefaultHDR, ARGB64, ARGBFloat, RGFloat, RGHalf, RFloat, RHalf, R8 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        // Properties this shader is known to have, learnt from what materials using it set (kept in order).
        readonly List<KeyValuePair<string, ShaderPropertyType>> props = new List<KeyValuePair<string, ShaderPropertyType>>();

        public int renderQueue { get; internal set; } = 2000;

        // No shader library exists here: any name gives one plain shader object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
            return id;
        }
        internal static string IdName(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : "#" + id;

        /// <summary>
        /// In Unity these answer from the properties the shader source declares; here a shader no
        /// material has written to reports zero properties.
        /// </summary>
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex].Key;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].Value;
        internal int FindPropertyIndex(string propertyName) => props.FindIndex(p => p.Key == propertyName);

        internal void Declare(string prop, ShaderPropertyType type)
        {
            if (FindPropertyIndex(prop) < 0) props.Add(new KeyValuePair<string, ShaderPropertyType>(prop, type));
        }
    }

    // Property values by name, shared by Material and MaterialPropertyBlock.
    public abstract class PropertyStore : Object
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        int m_OwnerId;
        // An instantiated copy shares the original's containers until its first write (clones get a new id).
        internal virtual void Own() { if (m_OwnerId != GetInstanceID()) { values = new Dictionary<string, object>(values); m_OwnerId = GetInstanceID(); } }
        internal virtual void Put(string n, object v, ShaderPropertyType type) { Own(); values[n] = v; }
        T Get<T>(string n, T def) => values.TryGetValue(n, out var v) && v is T t ? t : def;

        public void SetFloat(string name, float value) => Put(name, value, ShaderPropertyType.Float);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdName(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => Put(name, value, ShaderPropertyType.Color);
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdName(nameID), value);
        public Color GetColor(string name) => Get(name, new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => Put(name, value, ShaderPropertyType.Vector);
        public void SetTexture(string name, Texture value) => Put(name, value, ShaderPropertyType.Texture);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public class MaterialPropertyBlock : PropertyStore
    {
        internal bool isEmpty => values.Count == 0;
        public void Clear() { Own(); values.Clear(); }
    }

    public class Material : PropertyStore
    {
        Shader m_Shader;
        int m_RenderQueue = -1;
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { m_Shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set { m_Shader = value; foreach (var kv in values) Declare(kv.Key, kv.Value); } }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset
        {
            get { var st = ST(); return new Vector2(st.z, st.w); }
            set { var st = ST(); SetVector("_MainTex_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        }
        public Vector2 mainTextureScale
        {
            get { var st = ST(); return new Vector2(st.x, st.y); }
            set { var st = ST(); SetVector("_MainTex_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        }
        Vector4 ST() => values.TryGetValue("_MainTex_ST", out var v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);

        public string[] shaderKeywords
        {
            get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; }
            set { Own(); keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }
        public void EnableKeyword(string keyword) { Own(); keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Own(); keywords.Remove(keyword); }
        int m_KeywordsOwner;
        internal override void Own()
        {
            base.Own();
            if (m_KeywordsOwner != GetInstanceID()) { keywords = new HashSet<string>(keywords); m_KeywordsOwner = GetInstanceID(); }
        }

        // A property exists when this material has a value for it or its shader is known to have it.
        public bool HasProperty(string name) => values.ContainsKey(name) || (m_Shader && m_Shader.FindPropertyIndex(name) >= 0);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Own();
            values = new Dictionary<string, object>(mat.values);
            keywords.Clear(); foreach (var k in mat.keywords) keywords.Add(k);
            m_RenderQueue = mat.m_RenderQueue;
        }

        internal override void Put(string n, object v, ShaderPropertyType type)
        {
            base.Put(n, v, type);
            // Each write adds the name to the shared shader, so after one material sets a
            // property, every material with that shader passes HasProperty for it, unlike Unity,
            // whose shader properties are fixed by its source.
            if (m_Shader) m_Shader.Declare(n, type);
        }
        void Declare(string n, object v)
        {
            if (m_Shader) m_Shader.Declare(n, v is Color ? ShaderPropertyType.Color : v is Vector4 ? ShaderPropertyType.Vector
                : v is Texture ? ShaderPropertyType.Texture : v == null ? ShaderPropertyType.Texture : ShaderPropertyType.Float);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureDimension dimension => TextureDimension.Tex2D;
        internal virtual Color[] Pixels => null;
    }

    public class Texture2D : Texture
    {
        Color[][] levels;
        bool mipChain;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// linear is ignored in this stub, unlike Unity, where it marks the texture as holding
        /// linear rather than sRGB data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; this.mipChain = mipChain;
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            base.width = Math.Max(1, w); base.height = Math.Max(1, h);
            int n = mipChain ? (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1 : 1;
            levels = new Color[n][];
            for (int m = 0; m < n; m++) levels[m] = new Color[Math.Max(1, width >> m) * Math.Max(1, height >> m)];
        }

        public int mipmapCount => levels.Length;
        internal override Color[] Pixels => levels[0];
        internal void SetFormat(TextureFormat f) => format = f;

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.levels[0].Length; i++) white.levels[0][i] = Color.white;
                return white;
            }
        }

        int W(int m) => Math.Max(1, width >> m);
        int H(int m) => Math.Max(1, height >> m);

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != levels[miplevel].Length) throw new ArgumentException("SetPixels: array size does not match the mip level");
            Array.Copy(colors, levels[miplevel], colors.Length);
        }
        public Color[] GetPixels(int miplevel = 0) => (Color[])levels[miplevel].Clone();
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != levels[miplevel].Length) throw new ArgumentException("SetPixels32: array size does not match the mip level");
            for (int i = 0; i < colors.Length; i++) levels[miplevel][i] = colors[i];
        }
        public Color32[] GetPixels32(int miplevel = 0)
        {
            var a = new Color32[levels[miplevel].Length];
            for (int i = 0; i < a.Length; i++) a[i] = levels[miplevel][i];
            return a;
        }

        // Rebuilds the smaller mip levels by 2x2 averaging when asked (nothing is uploaded anywhere).
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // makeNoLongerReadable is ignored, so GetPixels still works afterwards, unlike Unity,
            // where the CPU copy is freed and reads fail.
            if (!updateMipmaps) return;
            for (int m = 1; m < levels.Length; m++)
            {
                int pw = W(m - 1), ph = H(m - 1), w = W(m), h = H(m);
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Min(2 * x, pw - 1), x1 = Math.Min(2 * x + 1, pw - 1), y0 = Math.Min(2 * y, ph - 1), y1 = Math.Min(2 * y + 1, ph - 1);
                    var p = levels[m - 1];
                    levels[m][y * w + x] = (p[y0 * pw + x0] + p[y0 * pw + x1] + p[y1 * pw + x0] + p[y1 * pw + x1]) * 0.25f;
                }
            }
        }

        // Copies from the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // recalculateMipMaps is ignored: only level 0 changes, unlike Unity, which rebuilds
            // the mips when it is true; a later Apply does that here.
            var rt = RenderTexture.active;
            if (!rt) return;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                if (sx < rt.width && sy < rt.height && dx < width && dy < height) levels[0][dy * width + dx] = rt.pixels[sy * rt.width + sx];
            }
        }
    }

    public static class ImageConversion
    {
        // Reads the image size from a PNG's IHDR chunk and resizes the texture to it (pixels are not decoded).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // JPEG data returns false here, unlike Unity, which loads JPG too; markNonReadable is
            // ignored.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.SetFormat(TextureFormat.ARGB32);
            tex.Resize(w, h);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // depth and format are ignored, unlike Unity, where they choose the depth buffer and
            // pixel format.
            base.width = Math.Max(1, width); base.height = Math.Max(1, height);
            pixels = new Color[this.width * this.height];
        }
        internal override Color[] Pixels => pixels;
        /// <summary>
        /// Always a new texture, unlike Unity, which hands back a free pooled one of matching size
        /// and format; ReleaseTemporary only clears active.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; }
    }

    public static class Graphics
    {
        // Nearest-neighbour copy of the source pixels into the destination's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            var src = source ? source.Pixels : null;
            if (!dest || src == null) return;
            for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++)
                dest.pixels[y * dest.width + x] = src[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are dropped, unlike Unity, where the sprite keeps them and covers only
        /// that part of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Light sun { get; set; }
    }
}
