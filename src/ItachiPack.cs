using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ItachiMod
{
    // ItachiModels.bin — rigs, meshes and motion:
    //   magic "HZP1", int32 version (1), then the float pool heads and the index pool heads
    //   (each: count, then per pool int32 length and int32 delta stride), then the float words and
    //   the index words as byte planes, then for every model:
    //     string key
    //     int32 boneCount  per bone: string name, int32 parent, 10 floats rest (p,q,s)
    //     int32 meshCount  per mesh: string name, byte hasTex, [string tex], int32 colorCount + floats,
    //                        int32 v,n,uv,bw float pool refs (-1 = absent), int32 bi,tri index pool refs
    //     int32 clipCount  per clip: string name, float duration, byte loop, int32 frames, int32 bones,
    //                        per bone 10 tracks: byte kind, then a constant float (kind 0) or a pool ref
    // Words are stored as four byte planes (low byte of every word first), and each pool is
    // delta-encoded against the word `stride` positions earlier.
    public static class ItachiPack
    {
        /// <summary>
        /// Throws InvalidDataException on a wrong magic or version, a track length mismatch or
        /// trailing bytes, and EndOfStreamException when the file is short.
        /// </summary>
        public static Dictionary<string, ModelData> Load(string file)
        {
            byte[] all = File.ReadAllBytes(file);
            // BinaryReader reads strings as UTF-8 with a 7-bit encoded length prefix.
            using (var br = new BinaryReader(new MemoryStream(all, false), System.Text.Encoding.UTF8))
            {
                if (br.ReadByte() != (byte)'H' || br.ReadByte() != (byte)'Z' || br.ReadByte() != (byte)'P' || br.ReadByte() != (byte)'1')
                    throw new InvalidDataException("ItachiModels.bin: bad magic");
                int version = br.ReadInt32();
                if (version != 1) throw new InvalidDataException("ItachiModels.bin: version " + version);

                // Order must match the file: float heads, index heads, float planes, then index
                // planes.
                ReadHeads(br, out int[] flen, out int[] fstride);
                ReadHeads(br, out int[] ilen, out int[] istride);
                uint[] fp = ReadPlanes(br);
                uint[] ip = ReadPlanes(br);

                var pool = new float[flen.Length][];
                int fb = 0;
                for (int h = 0; h < flen.Length; h++)
                {
                    // Pools lie end to end in one word array. Each pool is decoded in place at its
                    // running offset `fb`.
                    Undelta(fp, fb, flen[h], fstride[h]);
                    var a = new float[flen[h]];
                    // BlockCopy reinterprets the bits of each word as a float; offsets and counts
                    // are in bytes, hence ×4.
                    Buffer.BlockCopy(fp, fb * 4, a, 0, flen[h] * 4);
                    pool[h] = a;
                    fb += flen[h];
                }
                var idx = new int[ilen.Length][];
                int ib = 0;
                for (int h = 0; h < ilen.Length; h++)
                {
                    Undelta(ip, ib, ilen[h], istride[h]);
                    var a = new int[ilen[h]];
                    Buffer.BlockCopy(ip, ib * 4, a, 0, ilen[h] * 4);
                    idx[h] = a;
                    ib += ilen[h];
                }

                var models = new Dictionary<string, ModelData>();
                int nModels = br.ReadInt32();
                for (int m = 0; m < nModels; m++)
                {
                    string key = br.ReadString();
                    var model = new ModelData();
                    model.bones = new BoneData[br.ReadInt32()];
                    for (int k = 0; k < model.bones.Length; k++)
                    {
                        var b = new BoneData { name = br.ReadString(), parent = br.ReadInt32() };
                        // The 10 rest floats are position (3), rotation quaternion (4), then scale
                        // (3).
                        b.rest = new PoseData { p = Floats(br, 3), q = Floats(br, 4), s = Floats(br, 3) };
                        model.bones[k] = b;
                    }
                    model.meshes = new MeshData[br.ReadInt32()];
                    for (int k = 0; k < model.meshes.Length; k++)
                    {
                        var sm = new MeshData { name = br.ReadString() };
                        if (br.ReadByte() != 0) sm.texture = br.ReadString();
                        sm.color = Floats(br, br.ReadInt32());
                        // Returns the shared pool array itself, so meshes that use the same ref
                        // share one array.
                        sm.v = PoolF(pool, br.ReadInt32());
                        sm.n = PoolF(pool, br.ReadInt32());
                        sm.uv = PoolF(pool, br.ReadInt32());
                        sm.bw = PoolF(pool, br.ReadInt32());
                        sm.bi = PoolI(idx, br.ReadInt32());
                        sm.tri = PoolI(idx, br.ReadInt32());
                        model.meshes[k] = sm;
                    }
                    model.clips = new ClipData[br.ReadInt32()];
                    for (int q = 0; q < model.clips.Length; q++)
                    {
                        var c = new ClipData { name = br.ReadString(), duration = br.ReadSingle(), loop = br.ReadByte() != 0 };
                        int frames = br.ReadInt32();
                        int bones = br.ReadInt32();
                        c.frames = new FrameData[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            var frame = new FrameData { bones = new PoseData[bones] };
                            // Tracks are stored per bone and channel across all frames, so every
                            // frame is allocated before the tracks are scattered into them.
                            for (int k = 0; k < bones; k++) frame.bones[k] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            c.frames[f] = frame;
                        }
                        for (int k = 0; k < bones; k++)
                        {
                            for (int track = 0; track < 10; track++)
                            {
                                byte kind = br.ReadByte();
                                float constant = 0f;
                                float[] arr = null;
                                if (kind == 0) constant = br.ReadSingle();
                                else
                                {
                                    arr = pool[br.ReadInt32()];
                                    // An animated track must hold exactly one value per frame.
                                    if (arr.Length != frames) throw new InvalidDataException("ItachiModels.bin: track length " + c.name);
                                }
                                for (int f = 0; f < frames; f++)
                                {
                                    PoseData pd = c.frames[f].bones[k];
                                    float v = arr == null ? constant : arr[f];
                                    // Tracks 0–2 are position, 3–6 the quaternion and 7–9 scale,
                                    // the same order as the rest pose.
                                    if (track < 3) pd.p[track] = v;
                                    else if (track < 7) pd.q[track - 3] = v;
                                    else pd.s[track - 7] = v;
                                }
                            }
                        }
                        model.clips[q] = c;
                    }
                    // A repeated key overwrites the earlier model.
                    models[key] = model;
                }
                // The whole file must be consumed.
                if (br.BaseStream.Position != all.Length) throw new InvalidDataException("ItachiModels.bin: trailing bytes");
                return models;
            }
        }

        static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
        {
            int n = r.ReadInt32();
            len = new int[n];
            stride = new int[n];
            for (int k = 0; k < n; k++) { len[k] = r.ReadInt32(); stride[k] = r.ReadInt32(); }
        }
        static uint[] ReadPlanes(BinaryReader r)
        {
            int n = r.ReadInt32();
            byte[] b = r.ReadBytes(n * 4);
            if (b.Length != n * 4) throw new EndOfStreamException("ItachiModels.bin");
            var a = new uint[n];
            // Plane layout, for n = 2: bytes [a0 a1 b0 b1 c0 c1 d0 d1] give word 0 = a0 | b0<<8 |
            // c0<<16 | d0<<24.
            for (int k = 0; k < n; k++) a[k] = (uint)(b[k] | b[n + k] << 8 | b[2 * n + k] << 16 | b[3 * n + k] << 24);
            return a;
        }
        // undo the delta encoding: each word adds the word `stride` positions before it
        static void Undelta(uint[] w, int start, int length, int stride)
        {
            // A stride of zero or less means the pool is stored raw.
            if (stride <= 0) return;
            // Runs forward, so each word adds an already-restored one. With stride 1, [5, 2, 3]
            // becomes [5, 7, 10]. Overflow wraps as uint.
            for (int k = start + stride; k < start + length; k++) w[k] += w[k - stride];
        }
        static float[] Floats(BinaryReader r, int n)
        {
            var a = new float[n];
            for (int k = 0; k < n; k++) a[k] = r.ReadSingle();
            return a;
        }
        static float[] PoolF(float[][] pool, int index) { return index < 0 ? null : pool[index]; }
        static int[] PoolI(int[][] pool, int index) { return index < 0 ? null : pool[index]; }
    }
}
