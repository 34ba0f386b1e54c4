/*
 * Loads the mod's art from an "Assets" folder beside the plugin DLL: model data from packed bin
 * files, PNG textures and square icon sprites. Load must run before Model, because it fills the
 * role-keyed model dictionary from ItachiModels.bin and then lets ItachiSand.bin, if present,
 * replace matching roles. Textures and icons are cached by name in static dictionaries, so repeat
 * calls return the same object without touching disk. Textures are looked up in the Assets root
 * and then its VFX subfolder, and can take hand-made mip levels from sibling files. Missing icons
 * fall back to a generated placeholder.
 */
using RoR2.ConVar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace ItachiMod
{
    [Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }

    public static class Media
    {
        public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();


        /// <summary>
        /// Deserializes a whole JSON file into T; the stream is disposed once ReadObject returns.
        /// </summary>
        public static T Read<T>(string path)
        {
            using (var fs = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(fs);
        }
        
        /// <summary>
        /// Stays null until Load runs; HasModel checks for that, but Model does not.
        /// </summary>
        static Dictionary<string, ModelData> models;
        public static void Load()
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            models = ItachiPack.Load(Path.Combine(Assets, "ItachiModels.bin"));
            var sand = Path.Combine(Assets, "ItachiSand.bin");
            // Entries from the optional file overwrite same-named roles from the main pack.
            if (File.Exists(sand)) foreach (var kv in ItachiPack.Load(sand)) models[kv.Key] = kv.Value;
            Plugin.Log.LogInfo("ITACHI_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + timer.ElapsedMilliseconds);
        }
        public static bool HasModel(string role) { return models != null && models.ContainsKey(role); }
        public static ModelData Model(string role)
        {
            ModelData m;
            // A missing role throws instead of returning null, so callers that may lack a role
            // should ask HasModel first.
            if (!models.TryGetValue(role, out m)) throw new InvalidDataException("Itachi model missing: " + role);
            return m;
        }
        public static Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // A cached null also returns here, so a missing file is probed only once per name.
            Texture2D t; if (textures.TryGetValue(file, out t)) return t;
            var path = Path.Combine(Assets, file);
            if (!File.Exists(path)) path = Path.Combine(Assets, "VFX", file);
            if (!File.Exists(path)) return textures[file] = null;
            // The 2x2 size is only a starting point; LoadImage resizes the texture to the PNG's
            // dimensions.
            t = new Texture2D(2, 2);
            t.LoadImage(File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(t, path);
            // Names starting with "Storm_2itc" get trilinear filtering and 8x anisotropy unless
            // they contain "eye".
            if (file.StartsWith("Storm_2itc") && !file.Contains("eye"))
            { t.filterMode = FilterMode.Trilinear; t.anisoLevel = 8; }
            return textures[file] = t;
        }


        static void LoadAuthoredMips(Texture2D t, string path)
        {
            if (t.mipmapCount < 2) return;
            // Drops the last four characters, so "Assets/blade.png" gives the stem "Assets/blade"
            // and level 1 is read from "Assets/blade.mip1.png".
            var stem = path.Substring(0, path.Length - 4);
            int got = 0;
            // The loop stops at the first missing level, so that level and every later one keep
            // whatever the base image load put there.
            for (int m = 1; m < t.mipmapCount; m++)
            {
                var p = stem + ".mip" + m + ".png";
                if (!File.Exists(p)) break;
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(File.ReadAllBytes(p));
                // a mismatch would corrupt silently, so verify and skip
                int expectW = Math.Max(1, t.width >> m), expectH = Math.Max(1, t.height >> m);
                // For a 512x256 base at level 3, the file must be exactly 64x32.
                if (tex.width == expectW && tex.height == expectH) { t.SetPixels32(tex.GetPixels32(), m); got++; }
                else Plugin.Log?.LogWarning("ITACHI_MIPS size mismatch " + p);
                UnityEngine.Object.Destroy(tex);
            }
            // Apply(false) uploads the pixels without regenerating mips, which would overwrite the
            // authored levels.
            if (got > 0) { t.Apply(false); Plugin.Log?.LogInfo("ITACHI_MIPS " + Path.GetFileName(path) + " levels=" + got + " of " + (t.mipmapCount - 1) + " fmt=" + t.format); }
        }

        public static Sprite Icon(string role)
        {
            Sprite s; if (icons.TryGetValue(role, out s)) return s;
            var path = Path.Combine(Assets, "Icons", role + ".png");
            Texture2D t;
            if (File.Exists(path)) { t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(path)); }
            else t = PlaceholderIcons.Make(role);
            t.wrapMode = TextureWrapMode.Clamp;
            int m = Math.Min(t.width, t.height);
            // Crops the centred square: a 200x100 image gives m=100 and a rect starting at (50,0),
            // with the pivot in the middle.
            return icons[role] = Sprite.Create(t, new Rect((t.width - m) / 2, (t.height - m) / 2, m, m), Vector2.one * 0.5f);
        }
    }

    public static class PlaceholderIcons
    {
        public static Texture2D Make(string role)
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    // Maps pixel centres to -1..1, so x=0 gives -1 and x=127 gives 1.
                    float nx = (x - 63.5f) / 63.5f, ny = (y - 63.5f) / 63.5f;
                    // A squared radius below 0.30 gives a disc whose radius is about 0.55 of
                    // the half-width, roughly 35 pixels.
                    bool fan = nx * nx + ny * ny < 0.30f;
                    px[y * 128 + x] = fan ? new Color(0.9f, 0.15f, 0.12f) : new Color(0.12f, 0.05f, 0.05f);
                }
            t.SetPixels(px); t.Apply();
            // Icon caches the result, so this warning appears once per role.
            Plugin.Log.LogWarning("ITACHI_ICON missing " + role + " (placeholder used)");
            return t;
        }
    }
}
