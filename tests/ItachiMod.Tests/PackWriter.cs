/*
 * The body (model count and models) is written first because pool indices are handed out while
 * models are written, and the head can only list the pools once they are complete. The head then
 * holds the magic, the version, the float and int pool heads and the planes, and the body bytes
 * follow it. Array data never appears in the body itself; the body stores only indices into the
 * pools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ItachiMod.Tests
{
    // Writes the ItachiModels.bin format that src/ItachiPack.cs reads: magic, version, pool heads,
    // the pools as delta-encoded byte planes, then models (bones, meshes, clips).
    public static class PackWriter
    {
        /// <summary>
        /// items and strides are parallel lists: entry k of both describes pool k.
        /// </summary>
        sealed class Pools<T>
        {
            public readonly List<T[]> items = new List<T[]>();
            public readonly List<int> strides = new List<int>();
            public int Add(T[] a, int stride)
            {
                // A null array takes no pool slot, and -1 is written in place of an index.
                if (a == null) return -1;
                items.Add(a); strides.Add(stride);
                return items.Count - 1;
            }
        }

        public static byte[] Write(Dictionary<string, ModelData> models, int version = 1)
        {
            var fl = new Pools<float>();
            var ix = new Pools<int>();
            var body = new MemoryStream();
            // The true argument (leaveOpen) keeps the stream open after the writer is disposed, so
            // ToArray still works below.
            using (var w = new BinaryWriter(body, Encoding.UTF8, true))
            {
                w.Write(models.Count);
                foreach (var kv in models) WriteModel(w, kv.Key, kv.Value, fl, ix);
            }
            var head = new MemoryStream();
            using (var w = new BinaryWriter(head, Encoding.UTF8, true))
            {
                // Four ASCII bytes; Load rejects any other first four bytes.
                w.Write(Encoding.ASCII.GetBytes("HZP1"));
                w.Write(version);
                Heads(w, fl.items.Select(a => a.Length).ToList(), fl.strides);
                Heads(w, ix.items.Select(a => a.Length).ToList(), ix.strides);
                // Floats are written by their bit patterns, so deltas are integer subtractions and
                // decode to the exact value.
                Planes(w, fl.items.Select(a => a.Select(f => BitConverter.SingleToUInt32Bits(f)).ToArray()).ToList(), fl.strides);
                Planes(w, ix.items.Select(a => a.Select(i => (uint)i).ToArray()).ToList(), ix.strides);
            }
            // The body follows the head, so the pools come before the models that index them.
            head.Write(body.ToArray());
            return head.ToArray();
        }

        static void WriteModel(BinaryWriter w, string key, ModelData m, Pools<float> fl, Pools<int> ix)
        {
            w.Write(key);
            // A null array is written as a count of zero.
            var bones = m.bones ?? new BoneData[0];
            w.Write(bones.Length);
            foreach (var b in bones)
            {
                w.Write(b.name); w.Write(b.parent);
                // Each bone stores 10 floats: position 3, rotation 4, scale 3.
                foreach (var f in b.rest.p.Concat(b.rest.q).Concat(b.rest.s)) w.Write(f);
            }
            var meshes = m.meshes ?? new MeshData[0];
            w.Write(meshes.Length);
            foreach (var s in meshes)
            {
                w.Write(s.name);
                // The flag byte tells the reader whether a texture string follows.
                w.Write((byte)(s.texture != null ? 1 : 0));
                if (s.texture != null) w.Write(s.texture);
                var color = s.color ?? new float[0];
                w.Write(color.Length);
                foreach (var f in color) w.Write(f);
                // Strides follow each array's element width, so the delta runs per component.
                w.Write(fl.Add(s.v, 3)); w.Write(fl.Add(s.n, 3)); w.Write(fl.Add(s.uv, 2)); w.Write(fl.Add(s.bw, 4));
                w.Write(ix.Add(s.bi, 4)); w.Write(ix.Add(s.tri, 1));
            }
            var clips = m.clips ?? new ClipData[0];
            w.Write(clips.Length);
            foreach (var c in clips)
            {
                w.Write(c.name); w.Write(c.duration); w.Write((byte)(c.loop ? 1 : 0));
                // The bone count is taken from the first frame, so every frame must hold at least
                // that many bones.
                int frames = c.frames.Length, nb = frames > 0 ? c.frames[0].bones.Length : 0;
                w.Write(frames); w.Write(nb);
                // Each bone has 10 tracks, matching the 10 floats of a pose.
                for (int k = 0; k < nb; k++)
                    for (int track = 0; track < 10; track++)
                    {
                        // A changing track goes to the float pool with stride 1, so each value is
                        // stored as the difference from the frame before.
                        var vals = c.frames.Select(f => Track(f.bones[k], track)).ToArray();
                        // A track that never changes is stored as one constant (kind 0).
                        if (vals.All(v => v == vals[0])) { w.Write((byte)0); w.Write(vals[0]); }
                        else { w.Write((byte)1); w.Write(fl.Add(vals, 1)); }
                    }
            }
        }

        /// <summary>
        /// Tracks 0–2 read position, 3–6 rotation, 7–9 scale.
        /// </summary>
        static float Track(PoseData p, int t) => t < 3 ? p.p[t] : t < 7 ? p.q[t - 3] : p.s[t - 7];

        static void Heads(BinaryWriter w, List<int> len, List<int> stride)
        {
            // The pool count comes first, then a length and stride pair for each pool.
            w.Write(len.Count);
            for (int k = 0; k < len.Count; k++) { w.Write(len[k]); w.Write(stride[k]); }
        }

        // Each pool is delta-encoded against the word `stride` before it, then every word is split
        // into four byte planes, low bytes first.
        static void Planes(BinaryWriter w, List<uint[]> pools, List<int> strides)
        {
            var words = new List<uint>();
            for (int h = 0; h < pools.Count; h++)
            {
                uint[] a = pools[h];
                int s = strides[h];
                // The first stride words of each pool are kept as they are; stride 3 turns
                // [10,20,30,12,25,33] into [10,20,30,2,5,3], and a negative difference wraps as
                // uint.
                for (int k = 0; k < a.Length; k++) words.Add(s > 0 && k >= s ? a[k] - a[k - s] : a[k]);
            }
            // Word 0x0102 puts 0x02 in plane 0 and 0x01 in plane 1; plane 0 holds every word's low
            // byte before any of plane 1.
            w.Write(words.Count);
            for (int plane = 0; plane < 4; plane++)
                foreach (uint u in words) w.Write((byte)(u >> (8 * plane)));
        }
    }
}
