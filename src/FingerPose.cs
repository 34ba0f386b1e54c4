/*
 * Holds a right-hand finger pose for a set time: the Closed bones are blended toward a curled pose
 * and the finger1 chain toward its rest pose, after the animator has posed the hand. Raise arms or
 * re-arms the component on a visual. LateUpdate fades the pose in over 0.08 seconds and out over
 * the 0.2 seconds after the hold ends, then disables the component. The target rotations are
 * loaded once into static dictionaries that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ItachiMod
{
    [DefaultExecutionOrder(1150)]
    public sealed class FingerPose : MonoBehaviour
    {
        static readonly string[] Closed =
        {
            "r finger0", "r finger01", "r finger02",
            "r finger2", "r finger21", "r finger22",
            "r finger3", "r finger31", "r finger32",
            "r finger4", "r finger41", "r finger42",
        };
        static readonly string[] Straight = { "r finger1", "r finger11", "r finger12" };
        /// <summary>
        /// Filled by Load on first use and keyed by bone name with the model prefix removed.
        /// </summary>
        static Dictionary<string, Quaternion> fist, rest;
        CharVisual v;
        float t0, until;
        Transform[] closedBones, straightBones;
        bool glinted;

        public static void Raise(CharVisual v, float seconds)
        {
            if (!v) return;
            // The component is reused on repeat raises, so a new raise restarts the fade-in and
            // resets the hold.
            var c = v.GetComponent<FingerPose>() ?? v.gameObject.AddComponent<FingerPose>();
            c.v = v;
            c.t0 = Time.time;
            c.until = Time.time + seconds;
            c.enabled = true;
            c.glinted = false; // one glint per raise
        }

        /// <summary>
        ///  Straight digits take the model's rest rotations; curled digits take the middle frame of the
        ///  "cmb00" clip. Both are matched by bone name.
        /// </summary>
        static void Load()
        {
            // Once the dictionaries exist, the load is not run again.
            if (fist != null) return;
            fist = new Dictionary<string, Quaternion>();
            rest = new Dictionary<string, Quaternion>();
            try
            {
                var m = Media.Model("I2");
                var clip = m.clips.FirstOrDefault(c => c.name == "cmb00");
                // Takes the middle frame: 9 frames gives min(8, 4) = 4. With no clip, f is -1 and
                // no curled rotations are stored.
                int f = clip != null ? Mathf.Min(clip.frames.Length - 1, clip.frames.Length / 2) : -1;
                for (int i = 0; i < m.bones.Length; i++)
                {
                    var n = m.bones[i].name;
                    if (!n.StartsWith("itc00t0 ")) continue;
                    var bare = n.Substring("itc00t0 ".Length);
                    if (Straight.Contains(bare))
                    {
                        var q = m.bones[i].rest.q;
                        // The stored array is read as x, y, z, w.
                        rest[bare] = new Quaternion(q[0], q[1], q[2], q[3]);
                    }
                    if (Closed.Contains(bare) && f >= 0)
                    {
                        // Frame bones are read by the same index as the model's bone list.
                        var q = clip.frames[f].bones[i].q;
                        fist[bare] = new Quaternion(q[0], q[1], q[2], q[3]);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ITACHI_FINGER " + e.Message);
            }
        }

        void LateUpdate()
        {
            if (!v) { enabled = false; return; }
            float now = Time.time;
            float hold = now - t0, left = until - now;
            if (left <= -0.2f) { enabled = false; return; }
            // At 0.04 seconds in the weight is 0.5; at 0.1 seconds past the end it is (-0.1 + 0.2)
            // / 0.2 = 0.5; between those points it is 1.
            float weight = Mathf.Clamp01(hold / 0.08f) * Mathf.Clamp01((left + 0.2f) / 0.2f);

            Load();
            if (closedBones == null)
            {
                // Resolved once and kept parallel to Closed and Straight, so index i maps to the
                // same name in the dictionaries.
                closedBones = Closed.Select(s => v.Bone(s)).ToArray();
                straightBones = Straight.Select(s => v.Bone(s)).ToArray();
            }
            // Written late, after the animation has posed the hand.
            for (int i = 0; i < closedBones.Length; i++)
                if (closedBones[i] && fist.TryGetValue(Closed[i], out var q))
                    closedBones[i].localRotation = Quaternion.Slerp(closedBones[i].localRotation, q, weight);
            for (int i = 0; i < straightBones.Length; i++)
                if (straightBones[i] && rest.TryGetValue(Straight[i], out var q))
                    straightBones[i].localRotation = Quaternion.Slerp(straightBones[i].localRotation, q, weight);

            // A glint, once, just past the straightened fingertip
            if (!glinted && hold >= 0.12f && straightBones.Length > 2 && straightBones[2])
            {
                glinted = true;
                // The glint sits beyond the fingertip, along the last segment, at 0.8 of that
                // segment's length.
                var gp = straightBones[2].position + (straightBones[2].position - straightBones[1].position) * 0.8f;
                ItachiFx.Quad(AmaFx.GlintMat, gp, 0.5f, 0.32f, 90f, 1.2f, 0f, new Vector2(1f, 0.1f), 1.4f);
                ItachiFx.Quad(AmaFx.GlintMat, gp, 0.55f, 0.32f, 0f, 1.2f, 0f, new Vector2(1f, 0.1f), 1.4f);
                ItachiFx.Quad(AmaFx.GlintMat, gp, 0.16f, 0.3f, 0f, 1.1f, 0f, null, 1.3f);
            }
        }
    }
}
