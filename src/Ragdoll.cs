/*
 * Turns a character visual's presentation into a physics ragdoll. Every listed bone is checked
 * first, and a missing one aborts before anything is changed. The presentation is then detached,
 * animation stopped and the visual disabled. Each bone gets a rigidbody and a capsule, and every
 * bone except the pelvis gets a joint to its parent. Corpse colliders are set to ignore all bodies
 * present at that moment. At most four corpses are kept, and each is destroyed after 14s.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace ItachiMod
{
    public static class Ragdoll
    {
        static readonly Queue<GameObject> corpses = new Queue<GameObject>();
        /// <summary>
        /// Each entry is a bone name and its parent bone's name (empty for the root). Parents are
        /// listed before their children, because the joint for a child reads the parent's rigidbody
        /// from rb.
        /// </summary>
        static readonly string[][] parts = new string[][]
        {
            new[] { "pelvis", "" },
            new[] { "spine1", "pelvis" },
            new[] { "head", "spine1" },
            new[] { "l upperarm", "spine1" }, new[] { "l forearm", "l upperarm" },
            new[] { "r upperarm", "spine1" }, new[] { "r forearm", "r upperarm" },
            new[] { "l thigh", "pelvis" },    new[] { "l calf", "l thigh" },
            new[] { "r thigh", "pelvis" },    new[] { "r calf", "r thigh" }
        };

        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (string[] p in parts)
            {
                Transform tr = v.Bone(p[0]);
                if (!tr) { Plugin.Log.LogWarning("ITACHI_RAGDOLL missing bone " + p[0]); return; }
                bones[p[0]] = tr;
            }
            Transform pres = v.Presentation;
            // Detaching while keeping the world pose leaves the corpse in place even after the
            // character's own object is gone.
            pres.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();
            v.Dying = true;
            v.enabled = false;
            Dictionary<string, Rigidbody> rb = new Dictionary<string, Rigidbody>();
            foreach (string[] p in parts)
            {
                Transform t = bones[p[0]];
                t.gameObject.layer = LayerIndex.debris.intVal;
                Rigidbody r = t.gameObject.AddComponent<Rigidbody>();
                // The torso bones weigh 8 and the limbs and head weigh 3.
                r.mass = p[0] == "pelvis" || p[0] == "spine1" ? 8f : 3f;
                r.drag = 0.2f;
                r.angularDrag = 0.8f;
                // Each part starts with 60% of the given velocity plus 1.5 upward.
                r.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                // The capsule lies ALONG the bone - its ends touch the child bone's volume at its joint. Two of these
                // overlap PERMANENTLY at a joint (joint clearance < radius sum) and PhysX ejects each from the other.
                // So the collider is sized from the actual joint-to-child-joint distance: long in the bone's direction,
                // thin across it.
                Transform child = null;
                // The child is the first one that has children of its own or whose name contains
                // "hand" or "foot". Without one, the bone is treated as 0.18 long along local up.
                foreach (Transform c in t)
                    if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; }
                CapsuleCollider cc = t.gameObject.AddComponent<CapsuleCollider>();
                float len = child ? child.localPosition.magnitude : 0.18f;
                // Dividing by lossyScale.x keeps the world-space radius at 0.13, 0.11 or 0.06
                // regardless of the bone's scale.
                float worldScale = Mathf.Max(0.01f, t.lossyScale.x);
                cc.radius = (p[0] == "pelvis" || p[0] == "spine1" ? 0.13f : p[0] == "head" ? 0.11f : 0.06f) / worldScale;
                cc.height = Mathf.Max(cc.radius * 2f, len);
                Vector3 along = child ? child.localPosition.normalized : Vector3.up;
                // The capsule axis is the local axis with the largest component of the bone
                // direction. For example, (0, 0.9, 0.4) picks 1, the Y axis.
                cc.direction = Mathf.Abs(along.x) > Mathf.Abs(along.y) ? (Mathf.Abs(along.x) > Mathf.Abs(along.z) ? 0 : 2)
                                                                       : (Mathf.Abs(along.y) > Mathf.Abs(along.z) ? 1 : 2);
                cc.center = along * len * 0.5f;
                rb[p[0]] = r;
                if (p[1] != "")
                {
                    CharacterJoint j = t.gameObject.AddComponent<CharacterJoint>();
                    // Each joint connects to its parent's rigidbody.
                    j.connectedBody = rb[p[1]];
                    j.enableProjection = true;
                    // Tight limits: a falling body must stay one recognisable pile, not fold and explode.
                    SoftJointLimit twLo = j.lowTwistLimit; twLo.limit = -30f; j.lowTwistLimit = twLo;
                    SoftJointLimit twHi = j.highTwistLimit; twHi.limit = 30f; j.highTwistLimit = twHi;
                    SoftJointLimit sw = j.swing1Limit; sw.limit = 45f; j.swing1Limit = sw;
                }
            }
            // Only bodies alive at this moment are covered, and this includes the collider pairs
            // of each.
            foreach (Collider col in pres.GetComponentsInChildren<Collider>())
                foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
                    if (other)
                        foreach (Collider oc in other.GetComponentsInChildren<Collider>())
                            Physics.IgnoreCollision(col, oc);
            corpses.Enqueue(pres.gameObject);
            // When a fifth corpse arrives, the oldest one is destroyed straight away.
            while (corpses.Count > 4)
            {
                GameObject old = corpses.Dequeue();
                if (old) UnityEngine.Object.Destroy(old);
            }
            UnityEngine.Object.Destroy(pres.gameObject, 14f);
            Plugin.Log.LogInfo("ITACHI_RAGDOLL spawned");
        }
    }
}
