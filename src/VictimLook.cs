/*
 * Swaps a victim's renderer materials for per-material replacements and back. Apply collects the
 * enabled renderers under the model, or the victim if no model is given, building replacement
 * arrays with Build and snapshotting any existing property block. Tick is then called repeatedly
 * with k, choosing replacement or original arrays, feeding the emission gain, and rebuilding when
 * other code has set a third material. Restore returns the originals, undoes property blocks,
 * destroys every replacement and sets the CharacterModel's materialsDirty field through
 * reflection. Applied gates all of it, so a second Apply does nothing until Restore runs.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace ItachiMod
{
    /// <summary>
    /// The true-swap on the victim. Every overwrite is remembered so Restore() puts it back exactly,
    /// and if the game writes a material again after us we win it back next frame.
    /// </summary>
    public sealed class VictimLook
    {
        /// <summary>
        /// A struct, so any copy read from entries has to be written back after it changes.
        /// </summary>
        private struct Entry
        {
            public Renderer r;
            public Material[] orig, mine;
            /// <summary>
            /// fx marks a renderer that gets gray copies and no property block; wrote records that
            /// Tick set a block that Unblock must undo.
            /// </summary>
            public bool fx, hadBlock, wrote;
            public MaterialPropertyBlock snap;
        }

        private CharacterModel cm;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Maps original to replacement across all entries, so each material is cloned once per
        /// Apply.
        /// </summary>
        private readonly Dictionary<Material, Material> made = new Dictionary<Material, Material>();
        private readonly List<Material> negatives = new List<Material>();
        public bool Applied;
        private bool negative;
        public float Glow;
        private static FieldInfo dirtyField;
        private static bool dirtyLooked;
        private static readonly int emPowerId = Shader.PropertyToID("_EmPower");
        /// <summary>
        /// One scratch block shared by all instances.
        /// </summary>
        private static MaterialPropertyBlock block;

        public void Apply(GameObject victim, Transform model)
        {
            if (Applied) return;
            Applied = true;

            var root = model ? model : victim.transform;
            cm = root.GetComponent<CharacterModel>();

            int rends = 0, fx = 0;
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r || !r.enabled || !r.sharedMaterial) continue;

                bool viaCharacterModel = r is MeshRenderer || r is SkinnedMeshRenderer;
                // Opaque body materials get the negative; transparent ones and effects get a gray copy.
                bool opaqueBody = viaCharacterModel && r.sharedMaterial.renderQueue <= 2500;

                // The renderers taken are mesh, skinned mesh, particle, trail and line renderers;
                // any other type is skipped.
                bool looks = opaqueBody || viaCharacterModel
                          || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer;
                if (!looks) continue;

                var e = new Entry { r = r, fx = !opaqueBody };
                Build(ref e);
                if (!e.fx)
                {
                    e.hadBlock = r.HasPropertyBlock();
                    // The existing block is saved so Unblock can put it back rather than clear it.
                    if (e.hadBlock) { e.snap = new MaterialPropertyBlock(); r.GetPropertyBlock(e.snap); }
                }

                entries.Add(e);
                if (e.fx) fx++; else rends++;
            }
            Combat.Trace?.Invoke("TSK_LOOK renderers=" + rends + " effects=" + fx);
        }

        private void Build(ref Entry e)
        {
            e.orig = e.r.sharedMaterials;
            e.mine = new Material[e.orig.Length];
            for (int i = 0; i < e.orig.Length; i++)
            {
                var m = e.orig[i];
                if (!m) continue;
                // A material that is already one of our replacements is reused, not cloned again.
                if (made.ContainsValue(m)) { e.mine[i] = m; continue; }   // already ours, do not clone again
                if (!made.TryGetValue(m, out var neg) || !neg)
                    made[m] = neg = e.fx || m.renderQueue > 2500 ? NightFx.GrayCopy(m) : Neg(m);
                e.mine[i] = neg;
            }
        }

        // Every negative we hand out, we keep, so Tick can feed it every frame.
        private Material Neg(Material m)
        {
            var n = NightFx.Negative(m);
            negatives.Add(n);
            return n;
        }

        public void Tick(float k)
        {
            if (!Applied) return;
            // k of 0.5 or more shows the replacements; anything below shows the originals.
            negative = k >= 0.5f;
            // With Glow at 0.5 the gain is 1.5 times Tsk.NegGain; a negative Glow counts as 0.
            float g = Tsk.NegGain * (1f + Mathf.Max(0f, Glow));

            var gain = new Color(g, g, g, 1f);

            // Into the negatives only.
            foreach (var m in negatives) if (m) m.SetColor(NightFx.EmColorId, gain);

            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (!e.r || e.mine.Length == 0) continue;

                var now = e.r.sharedMaterial;
                // Only slot 0 is compared. When it holds neither array's material, Build reruns
                // from the current materials, which become the new originals.
                if (now != e.mine[0] && now != e.orig[0])
                {
                    Build(ref e);
                    entries[i] = e;     // struct again: the cache has to go back in its slot
                }

                var want = negative ? e.mine : e.orig;
                // Only write when it actually moved.
                if (e.r.sharedMaterial != want[0]) e.r.sharedMaterials = want;

                // Effects get no property block; renderers get the emissive gain through one.
                if (e.fx) continue;
                if (negative)
                {
                    if (block == null) block = new MaterialPropertyBlock();
                    // Reading the block first keeps any other properties it already holds.
                    e.r.GetPropertyBlock(block);
                    block.SetColor(NightFx.EmColorId, gain);
                    block.SetFloat(emPowerId, 1f);
                    e.r.SetPropertyBlock(block);
                    if (!e.wrote) { e.wrote = true; entries[i] = e; }
                }
                else if (e.wrote)
                {
                    Unblock(e);
                    e.wrote = false;
                    entries[i] = e;
                }
            }
        }

        private static void Unblock(Entry e) =>
            e.r.SetPropertyBlock(e.hadBlock ? e.snap : null);

        /// <summary>
        /// Repeats the last choice made by Tick.
        /// </summary>
        public void Reassert() { if (Applied) Tick(negative ? 1f : 0f); }

        public void Restore()
        {
            if (!Applied) return;
            Applied = false;

            foreach (var e in entries)
            {
                if (!e.r) continue;
                // Originals go back only where our replacement is still showing.
                if (e.mine.Length > 0 && e.r.sharedMaterial == e.mine[0]) e.r.sharedMaterials = e.orig;
                if (e.wrote) Unblock(e);
            }
            entries.Clear();
            negatives.Clear();
            foreach (var kv in made) if (kv.Value) Object.Destroy(kv.Value);
            made.Clear();

            if (cm)
            {
                if (!dirtyLooked)
                {
                    dirtyLooked = true;
                    dirtyField = typeof(CharacterModel).GetField("materialsDirty",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                // If the field is not found, or setting it throws, this step does nothing.
                try { dirtyField?.SetValue(cm, true); } catch { }
            }
        }
    }
}
