/*
 * In-memory models are written with PackWriter, read back with ItachiPack.Load through a temporary
 * file, and compared by their JSON serialization. Damaged byte streams must fail with specific
 * exceptions, and the shipped pack must load through Media with the bones and clips the plug-in
 * needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ItachiMod.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share its fixture and don't run in parallel with each
    /// other.
    /// </summary>
    [Collection(GameCollection.Name)]
    public class PackTests
    {
        /// <summary>
        /// IncludeFields makes the serializer write public fields, which it skips by default, so
        /// the comparison also covers members declared as fields.
        /// </summary>
        static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// The sample covers the edge cases: a mesh with no texture, an empty color and null
        /// arrays, a fully empty model, a value as small as 1e-7, and a clip with both constant and
        /// changing tracks.
        /// </summary>
        static Dictionary<string, ModelData> Small()
        {
            PoseData Pose(float x, float qz) => new PoseData { p = new[] { x, 1f, -2f }, q = new[] { 0f, 0f, qz, 1f }, s = new[] { 1f, 1f, 1f } };
            var bones = new[] { new BoneData { name = "root", parent = -1, rest = Pose(0f, 0f) }, new BoneData { name = "arm", parent = 0, rest = Pose(0.5f, 0.2f) } };
            var box = new MeshData
            {
                name = "box", texture = "a.png", color = new[] { 1f, 0.5f, 0.25f, 1f },
                v = new[] { 0f, 1f, -1f, 2.5f, -3f, 1e-7f }, n = new[] { 0f, 1f, 0f, 0f, -1f, 0f }, uv = new[] { 0f, 0f, 1f, 1f },
                bw = new[] { 1f, 0f, 0f, 0f, 0.75f, 0.25f, 0f, 0f }, bi = new[] { 0, 0, 0, 0, 1, 0, 0, 0 }, tri = new[] { 0, 1, 1, 0, 1, 0 },
            };
            // Every array of bare except color is null, so each one goes to the pools as -1.
            var bare = new MeshData { name = "bare", color = new float[0] };
            // Only the arm's rotation z differs across the three frames, so only that track is
            // pooled; the rest are stored as constants.
            var wave = new ClipData
            {
                name = "wave", duration = 0.5f, loop = true,
                frames = new[] { 0f, 0.1f, -0.3f }.Select(qz => new FrameData { bones = new[] { Pose(0f, 0f), Pose(0.5f, qz) } }).ToArray(),
            };
            return new Dictionary<string, ModelData>
            {
                ["Rig"] = new ModelData { bones = bones, meshes = new[] { box, bare }, clips = new[] { wave } },
                ["Empty"] = new ModelData { bones = new BoneData[0], meshes = new MeshData[0], clips = new ClipData[0] },
            };
        }

        /// <summary>
        /// Load takes a path, so the bytes go through a temporary file, which is deleted even when
        /// Load throws.
        /// </summary>
        static Dictionary<string, ModelData> LoadBytes(byte[] bytes)
        {
            var file = Path.GetTempFileName();
            try { File.WriteAllBytes(file, bytes); return ItachiPack.Load(file); }
            finally { File.Delete(file); }
        }

        [Fact]
        public void WrittenPackReadsBackTheSameModels()
        {
            var models = Small();
            // Equal JSON means every field survived the round trip.
            Assert.Equal(JsonSerializer.Serialize(models, Fields), JsonSerializer.Serialize(LoadBytes(PackWriter.Write(models)), Fields));
        }

        [Theory]
        [InlineData("magic", typeof(InvalidDataException))]
        [InlineData("version", typeof(InvalidDataException))]
        [InlineData("short", typeof(EndOfStreamException))]
        [InlineData("trailing", typeof(InvalidDataException))]
        public void DamagedPackIsRefused(string damage, Type expected)
        {
            var good = PackWriter.Write(Small());
            // magic replaces the first four bytes, version writes 2 in the version field, short
            // drops the last byte, and trailing appends an extra zero byte.
            byte[] bad = damage switch
            {
                "magic" => new[] { (byte)'H', (byte)'Z', (byte)'P', (byte)'2' }.Concat(good.Skip(4)).ToArray(),
                "version" => PackWriter.Write(Small(), version: 2),
                "short" => good.Take(good.Length - 1).ToArray(),
                _ => good.Concat(new byte[] { 0 }).ToArray(),
            };
            Assert.Throws(expected, () => LoadBytes(bad));
        }

        [Fact]
        public void ShippedPlaceholderLoadsThroughMedia()
        {
            // Loads the shipped pack the way the plug-in does: from the Assets folder beside the DLL.
            Media.Load();
            // Each role the plug-in uses must be present.
            foreach (var role in new[] { Rigs.Family, Rigs.CasualModel, "Props", "Crow" }) Assert.True(Media.HasModel(role), role);
            var rig = Media.Model(Rigs.Family);
            var bones = rig.bones.Select(b => b.name).ToList();
            // the bones Ragdoll, SlashArm, KickAim, FingerPose, Kunai and the eye effects look up
            foreach (var b in new[] { "pelvis", "spine", "spine1", "head", "eye_r", "eyeup_l", "eyedown_l", "eyeup_r", "eyedown_r",
                                      "l upperarm", "l forearm", "l hand", "l thigh", "l calf", "r upperarm", "r forearm", "r hand",
                                      "r thigh", "r calf", "r foot", "r toe0", "r finger0", "r finger02", "r finger1", "r finger12", "r finger42" })
                Assert.Contains(PlaceholderPack.Prefix + b, bones);
            // The rig's clip names must match PlaceholderPack.Clips as a set, regardless of order.
            Assert.Equal(PlaceholderPack.Clips.OrderBy(c => c), rig.clips.Select(c => c.name).OrderBy(c => c));
            Assert.True(Media.Model("Props").meshes.Length >= 2 && Media.Model("Crow").meshes.Length >= 1);
        }
    }
}
