using System.Collections.Generic;
using System.Linq;

namespace ItachiMod.Tests
{
    // The blank stand-in for src/Assets/ItachiModels.bin (the real one is art the project does not
    // have): a stick skeleton with every bone name the code looks up, plain boxes for the meshes
    // and every clip the code plays as a still rest pose. Regenerate with
    //   File.WriteAllBytes("src/Assets/ItachiModels.bin", PackWriter.Write(PlaceholderPack.Build()));
    public static class PlaceholderPack
    {
        public const string Prefix = "itc00t0 ";
        public static readonly string[] Clips =
            { "nut0", "run0", "dow0", "skla_s", "skl1_s", "skl2_s", "cma01", "cmb00", "cmb01", "cmb02", "cmb07", "cmb08" };
        static readonly string[] Looping = { "nut0", "run0", "dow0" };

        // name, parent, rest offset from the parent (metres; +z is forward, the character's left is -x)
        static List<(string name, string parent, float x, float y, float z)> Skeleton()
        {
            var s = new List<(string, string, float, float, float)>
            {
                ("pelvis", null, 0f, 0.95f, 0f), ("spine", "pelvis", 0f, 0.1f, 0f), ("spine1", "spine", 0f, 0.2f, 0f),
                ("neck", "spine1", 0f, 0.22f, 0f), ("head", "neck", 0f, 0.1f, 0f),
            };
            foreach (var (e, x) in new[] { ("l", -0.032f), ("r", 0.032f) })
                s.AddRange(new[] { ("eye_" + e, "head", x, 0.08f, 0.09f), ("eyeup_" + e, "head", x, 0.092f, 0.088f), ("eyedown_" + e, "head", x, 0.068f, 0.088f) });
            foreach (var (side, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                string S(string n) => side + " " + n;
                s.AddRange(new[]
                {
                    (S("clavicle"), "spine1", 0.07f * x, 0.17f, 0f), (S("upperarm"), S("clavicle"), 0.12f * x, 0f, 0f),
                    (S("forearm"), S("upperarm"), 0.26f * x, 0f, 0f), (S("hand"), S("forearm"), 0.24f * x, 0f, 0f),
                    (S("thigh"), "pelvis", 0.1f * x, -0.05f, 0f), (S("calf"), S("thigh"), 0f, -0.42f, 0f),
                    (S("foot"), S("calf"), 0f, -0.42f, 0f), (S("toe0"), S("foot"), 0f, -0.06f, 0.12f),
                });
                // Thumb (0) and four fingers (1-4), three joints each: "r finger1", "r finger11", "r finger12".
                for (int f = 0; f < 5; f++)
                {
                    string n = S("finger" + f);
                    float z = f == 0 ? 0.03f : 0.03f - 0.015f * f;
                    s.Add((n, S("hand"), 0.08f * x, 0f, z));
                    s.Add((n + "1", n, 0.03f * x, 0f, 0f));
                    s.Add((n + "2", n + "1", 0.025f * x, 0f, 0f));
                }
            }
            return s;
        }

        // boxes skinned to one bone each: bone, the bone it reaches to (or null), half thickness
        static readonly (string bone, string to, float r)[] BodyBoxes =
        {
            ("pelvis", "spine", 0.14f), ("spine", "neck", 0.13f), ("head", null, 0.1f),
            ("l upperarm", "l forearm", 0.05f), ("l forearm", "l hand", 0.04f), ("l hand", null, 0.04f),
            ("r upperarm", "r forearm", 0.05f), ("r forearm", "r hand", 0.04f), ("r hand", null, 0.04f),
            ("l thigh", "l calf", 0.07f), ("l calf", "l foot", 0.055f), ("l foot", "l toe0", 0.045f),
            ("r thigh", "r calf", 0.07f), ("r calf", "r foot", 0.055f), ("r foot", "r toe0", 0.045f),
        };

        public static Dictionary<string, ModelData> Build()
        {
            var sk = Skeleton();
            var index = sk.Select((b, i) => (b.name, i)).ToDictionary(t => t.name, t => t.i);
            var bones = sk.Select(b => new BoneData
            {
                name = Prefix + b.name, parent = b.parent == null ? -1 : index[b.parent],
                rest = new PoseData { p = new[] { b.x, b.y, b.z }, q = new[] { 0f, 0f, 0f, 1f }, s = new[] { 1f, 1f, 1f } }
            }).ToArray();
            // model-space joint positions (rest rotations are all identity)
            var at = new float[bones.Length][];
            for (int i = 0; i < bones.Length; i++)
            {
                var p = bones[i].rest.p;
                var o = bones[i].parent < 0 ? new float[3] : at[bones[i].parent];
                at[i] = new[] { o[0] + p[0], o[1] + p[1], o[2] + p[2] };
            }
            MeshData Boxes(string name, float[] color, string tex, params (string bone, string to, float r)[] parts)
            {
                var m = new Mesh(name, color, tex);
                foreach (var (b, to, r) in parts)
                {
                    var a = at[index[b]];
                    var e = to != null ? at[index[to]] : new[] { a[0], a[1] + 2f * r, a[2] };
                    m.Segment(index[b], a, e, r);
                }
                return m.Data;
            }
            var dark = new[] { 0.2f, 0.2f, 0.22f, 1f };
            var light = new[] { 0.55f, 0.55f, 0.6f, 1f };
            var white = new[] { 1f, 1f, 1f, 1f };
            const string eyeTex = "Storm_2itceye_0.png";
            var rig = new ModelData
            {
                bones = bones,
                meshes = new[]
                {
                    Boxes("itc_body", dark, null, BodyBoxes),
                    Boxes("itc_kao_0", light, null, ("head", null, 0.09f)),
                    Boxes("itc_eye_l_0", white, eyeTex, ("eye_l", null, 0.01f)),
                    Boxes("itc_eye_r_0", white, eyeTex, ("eye_r", null, 0.01f)),
                },
                clips = Clips.Select(c => Still(c, bones)).ToArray(),
            };
            // The casual outfit skins against the I2 bones, so it needs no skeleton of its own.
            var casual = new ModelData
            {
                bones = new BoneData[0], clips = new ClipData[0],
                meshes = new[]
                {
                    Boxes("cas_body", light, null, BodyBoxes),
                    Boxes("cas_kao_1", light, null, ("head", null, 0.09f)),
                    Boxes("cas_eye_l_1", white, eyeTex, ("eye_l", null, 0.01f)),
                    Boxes("cas_eye_r_1", white, eyeTex, ("eye_r", null, 0.01f)),
                },
            };
            return new Dictionary<string, ModelData>
            {
                ["I2"] = rig,
                ["Casual"] = casual,
                // index 0 the kunai, 1 the shuriken: plain boxes, the kunai's length along +z
                ["Props"] = new ModelData
                {
                    bones = new BoneData[0], clips = new ClipData[0],
                    meshes = new[] { new Mesh("kunai", light, null).Box(0, new[] { -0.012f, -0.004f, 0f }, new[] { 0.012f, 0.004f, 0.25f }).Data,
                                     new Mesh("shuriken", light, null).Box(0, new[] { -0.06f, -0.005f, -0.06f }, new[] { 0.06f, 0.005f, 0.06f }).Data }
                },
                ["Crow"] = new ModelData
                {
                    bones = new BoneData[0], clips = new ClipData[0],
                    meshes = new[] { new Mesh("crow", dark, null).Box(0, new[] { -0.05f, -0.04f, -0.12f }, new[] { 0.05f, 0.04f, 0.12f }).Data }
                },
            };
        }

        // two identical frames at the rest pose, long enough for the highest frame the code asks (40 at 30 fps)
        static ClipData Still(string name, BoneData[] bones)
        {
            FrameData Rest() => new FrameData { bones = bones.Select(b => b.rest).ToArray() };
            return new ClipData { name = name, duration = 40f / 30f, loop = Looping.Contains(name), frames = new[] { Rest(), Rest() } };
        }

        // Axis-aligned boxes with all four weights on one bone.
        sealed class Mesh
        {
            readonly List<float> v = new List<float>(), n = new List<float>(), uv = new List<float>(), bw = new List<float>();
            readonly List<int> bi = new List<int>(), tri = new List<int>();
            readonly MeshData d;
            public Mesh(string name, float[] color, string tex) { d = new MeshData { name = name, color = color, texture = tex }; }
            // a box from joint a to joint e, r thick across the segment (a long segment is not grown along itself)
            public Mesh Segment(int bone, float[] a, float[] e, float r)
            {
                var lo = new float[3]; var hi = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    float g = System.Math.Abs(e[k] - a[k]) > 2f * r ? 0f : r;
                    lo[k] = System.Math.Min(a[k], e[k]) - g; hi[k] = System.Math.Max(a[k], e[k]) + g;
                }
                return Box(bone, lo, hi);
            }
            public Mesh Box(int bone, float[] lo, float[] hi)
            {
                for (int axis = 0; axis < 3; axis++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        int u = (axis + 1) % 3, w = (axis + 2) % 3, b0 = v.Count / 3;
                        for (int c = 0; c < 4; c++)
                        {
                            var p = new float[3];
                            p[axis] = sign < 0 ? lo[axis] : hi[axis];
                            p[u] = (c & 1) == 0 ? lo[u] : hi[u];
                            p[w] = (c & 2) == 0 ? lo[w] : hi[w];
                            v.AddRange(p);
                            var nn = new float[3]; nn[axis] = sign; n.AddRange(nn);
                            uv.Add(c & 1); uv.Add((c >> 1) & 1);
                            bi.AddRange(new[] { bone, 0, 0, 0 }); bw.AddRange(new[] { 1f, 0f, 0f, 0f });
                        }
                        // the rig's materials draw both faces, so winding only needs to be consistent
                        tri.AddRange(sign > 0 ? new[] { b0, b0 + 1, b0 + 3, b0, b0 + 3, b0 + 2 } : new[] { b0, b0 + 3, b0 + 1, b0, b0 + 2, b0 + 3 });
                    }
                return this;
            }
            public MeshData Data
            {
                get { d.v = v.ToArray(); d.n = n.ToArray(); d.uv = uv.ToArray(); d.bw = bw.ToArray(); d.bi = bi.ToArray(); d.tri = tri.ToArray(); return d; }
            }
        }
    }
}
