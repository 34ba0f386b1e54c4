/*
 * Lets the character leave a decoy at an aimed spot and later trade places with it. CrowAim turns
 * the aim ray into a foot position with room for a standing body. CrowPlace computes that spot
 * once on the authority, copies it to other peers through serialization, and the server spawns the
 * decoy there. Once a decoy exists, CrowCloneSkillDef sends the same skill into CrowSwap instead.
 * CrowSwap teleports the owner to the decoy and has the server move the decoy to where the owner
 * stood, while ModelHide briefly hides the owner's model.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using KinematicCharacterController;
using System;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using EntityStates.BrotherMonster;
using Path = System.IO.Path;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ItachiMod
{
    /// <summary>
    /// Shared tuning values read by the states below: CastTime and SwapTime are compared against
    /// state fixedAge, KillFuse is handed to ServerArm, and MaxDrop caps the downward ground ray in
    /// CrowAim.
    /// </summary>
    public static class Crow
    {
        public static float Form = 0.95f, FormFadeFrom = 0.5f;
        public static float SwapDelay = 0.3f, CastTime = 0.3f, SwapTime = 0.2f;
        public static float SwapFuse = 1.1f, ExpireFuse = 0.5f, KillFuse = 0.3f;
        public static float Premonition = 0.45f;
        public static float TauntEvery = 2.0f, ThreatRadius = 30f;
        public static float TurnSpeed = 300f, MaxDrop = 60f;
        public static int FormCrows = 26, OrbitCrows = 2, SwapCrows = 10;
    }

    public static class CrowAim
    {
        /// <summary>
        /// Capsule dimensions for a standing body. With Height 1.82 and Radius 0.5, Fits tests a
        /// 0.425-radius capsule whose centres sit 0.7 and 1.32 above the foot, so it checks for
        /// clearance from about 0.275 to 1.745 above the foot.
        /// </summary>
        private const float Radius = 0.5f, Height = 1.82f;
        /// <summary>
        /// Distances to step back along the reversed aim direction before dropping to the ground,
        /// tried in order. A wall hit skips the 0 entry so the probe never starts flush against the
        /// wall.
        /// </summary>
        private static readonly float[] Pulls = { 0f, 0.9f, 2f, 3.5f };

        /// <summary>
        /// Tries three things in order and returns on the first that works: the hit point itself if
        /// it is walkable and roomy, then a downward drop from each pull-back offset, then the
        /// nearest Human-hull ground node. On failure, foot stays default and why explains the
        /// reason.
        /// </summary>
        public static bool Find(CharacterBody b, Ray aim, out Vector3 foot, out string why)
        {
            foot = default; why = "";
            if (!b) { why = "no body"; return false; }
            float R = Tuning.CloneRange.Value;
            Vector3 me = b.corePosition;
            Vector3 spot; Vector3 surf = Vector3.zero;
            Vector3 toward = -aim.direction; bool wall = false;
            // Ray length is R+15 so surfaces slightly beyond range are still found, then clamped
            // below. A hit on a HurtBox leaves surf at zero, so a body never counts as ground.
            if (Combat.AimHit(aim, b, R + 15f, out RaycastHit h, true))
            {
                spot = h.point;
                // A normal with y at or below 0.55 counts as a wall or overhang, not a floor.
                if (h.collider && !h.collider.GetComponent<HurtBox>()) { surf = h.normal; wall = surf.y <= 0.55f; }
            }
            else { spot = aim.origin + aim.direction * (R + 8f); }

            Vector3 off = spot - me;
            // Example: with R 20 and a hit 28 m away, the spot is pulled back to 20 m along the
            // same line. Its surface data is cleared because the clamped point is no longer on the
            // hit surface.
            if (off.magnitude > R) { spot = me + off.normalized * R; surf = Vector3.zero; wall = false; }

            if (surf.y > 0.55f && Fits(spot)) { foot = spot; return true; }

            // Drop results may land up to R+6 from the owner, which leaves slack for the drop and
            // pull-back shifts.
            for (int i = wall ? 1 : 0; i < Pulls.Length; i++)
                if (Drop(spot + toward * Pulls[i] + Vector3.up * 0.5f, out Vector3 g))
                    if ((g - me).magnitude <= R + 6f && Fits(g)) { foot = g; return true; }

            RoR2.Navigation.NodeGraph ng = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (ng)
            {
                // The search is limited to nodes within 10 of the spot, and the node is checked
                // against the same R+6 distance limit and the same clearance test.
                RoR2.Navigation.NodeGraph.NodeIndex n = ng.FindClosestNode(spot, HullClassification.Human, 10f);
                if (n != RoR2.Navigation.NodeGraph.NodeIndex.invalid && ng.GetNodePosition(n, out Vector3 p))
                    if ((p - me).magnitude <= R + 6f && Fits(p)) { foot = p; return true; }
            }
            why = "no standing room near " + spot.ToString("0.0"); return false;
        }

        private static bool Drop(Vector3 from, out Vector3 ground)
        {
            ground = from;
            int m = LayerIndex.world.mask;
            // A start point inside world geometry is rejected, so the ray cannot begin inside a
            // wall and hit its far side.
            if (Physics.CheckSphere(from, 0.2f, m, QueryTriggerInteraction.Ignore)) return false;
            // The ground must be found within MaxDrop and must be walkable (normal y above 0.5).
            // Otherwise the offset is skipped.
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit h, Crow.MaxDrop, m, QueryTriggerInteraction.Ignore)
                || h.normal.y <= 0.5f) return false;
            ground = h.point; return true;
        }
        public static bool Fits(Vector3 foot)
        {
            Vector3 c = foot + Vector3.up * 0.7f, e = foot + Vector3.up * (Height - Radius);
            return !Physics.CheckCapsule(c, e, 0.425f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }

    public class CrowCloneSkillDef : SkillDef
    {
        public Sprite swapIcon;
        /// <summary>
        /// Being able to swap depends only on CrowDecoy.SwapTarget returning something for the
        /// owner. Every override below branches on it.
        /// </summary>
        private static bool HasSwapTarget(GenericSkill s)
        {
            return s && s.characterBody && CrowDecoy.SwapTarget(s.characterBody);
        }
        /// <summary>
        /// While a swap target exists, the skill reports ready even with no stock or an unfinished
        /// cooldown.
        /// </summary>
        public override bool IsReady(GenericSkill s)
        {
            return HasSwapTarget(s) || base.IsReady(s);
        }
        public override Sprite GetCurrentIcon(GenericSkill s)
        {
            if (!swapIcon || !HasSwapTarget(s)) return base.GetCurrentIcon(s);
            return swapIcon;
        }
        /// <summary>
        /// A swap ignores the base stock and cooldown checks. It only needs a state machine with no
        /// pending state that can be interrupted at this skill's priority.
        /// </summary>
        public override bool CanExecute(GenericSkill s)
        {
            if (!HasSwapTarget(s)) return base.CanExecute(s);
            return s.stateMachine && !s.stateMachine.HasPendingState() && s.stateMachine.CanInterruptState(interruptPriority);
        }
        /// <summary>
        /// For a swap, base.OnExecute is skipped entirely and CrowSwap is queued directly, so none
        /// of the normal cast bookkeeping happens.
        /// </summary>
        public override void OnExecute(GenericSkill s)
        {
            if (HasSwapTarget(s))
            {
                CrowSwap st = new CrowSwap();
                st.activatorSkillSlot = s;
                s.stateMachine.SetInterruptState(st, interruptPriority);
                return;
            }
            base.OnExecute(s);
        }
    }
    public sealed class CrowPlace : BaseSkillState
    {
        /// <summary>
        /// Only the authority computes these. Other peers receive them through
        /// OnSerialize/OnDeserialize before OnEnter runs.
        /// </summary>
        public Vector3 point; public float yaw; public bool valid;
        private Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            CharVisual v;
            if (isAuthority)
            {
                Ray aim = GetAimRay(); string why;
                valid = CrowAim.Find(characterBody, aim, out point, out why);
                yaw = Util.QuaternionSafeLookRotation(Aim.Flat(aim.direction)).eulerAngles.y;
                if (!valid)
                {
                    // A failed placement gives back the stock the cast consumed.
                    if (activatorSkillSlot) activatorSkillSlot.AddOneStock();
                    Combat.Trace?.Invoke("CROW_PLACE rejected: " + why);
                }
            }
            v = CharVisual.Find(characterBody);
            if (valid)
            {
                // The cast gesture only plays if no gesture is running or the current one has
                // reached its duration, so an active gesture is never cut off.
                if (v && v.Anim && v.Anim["skl1_s"] && (v.Gest == null || v.Gest.Age >= v.Gest.duration))
                {
                    gest = new Gesture { clip = "skl1_s", startF = 0f, endF = 1.1f,
                        playSeconds = Crow.CastTime, duration = Crow.CastTime + 0.18f,
                        fadeIn = 0.07f, fadeOut = 0.18f, fullBodyWhenStill = false };
                    v.PlayGesture(gest);
                }
                Snd.Sfx("Crow", gameObject);
                // Only the server spawns the decoy, using the point and yaw the authority sent.
                if (NetworkServer.active) CrowDecoy.ServerSpawn(characterBody, point, yaw);
            }
            else if (v)
            {
                ItachiFx.Feathers(characterBody.corePosition + Vector3.up * 0.3f);   // nothing to cast at
            }
            Combat.Trace?.Invoke("CROW_PLACE valid=" + valid + " point=" + point.ToString("0.0")
                + " dist=" + (point - characterBody.corePosition).magnitude.ToString("0.0")
                + " authority=" + isAuthority + " server=" + NetworkServer.active);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A valid cast holds the state for CastTime (0.3 s). A rejected one leaves after 0.1
            // s.
            if (isAuthority && fixedAge >= (valid ? Crow.CastTime : 0.1f)) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual v = CharVisual.Find(characterBody);
            // Ends only the gesture this state started, with the same 0.18 s fade it was given.
            if (v && gest != null) v.EndGesture(gest, 0.18f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(valid); w.Write(point); w.Write(yaw); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); valid = r.ReadBoolean(); point = r.ReadVector3(); yaw = r.ReadSingle(); }
    }

    public sealed class CrowSwap : BaseSkillState
    {
        public GameObject decoyObj;
        public Vector3 from, to, facing;
        /// <summary>
        /// Random value in 1..64999 chosen on the authority and sent to all peers, so the swap
        /// effect and chatter roll come out the same everywhere.
        /// </summary>
        public ushort seed;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                CrowDecoy d = CrowDecoy.SwapTarget(characterBody);
                if (d)
                {
                    decoyObj = d.gameObject;
                    from = transform.position;
                    to = d.transform.position;
                    facing = characterDirection ? characterDirection.forward : transform.forward;
                    seed = (ushort)Random.Range(1, 65000);
                }
            }
            CrowDecoy dec = decoyObj ? decoyObj.GetComponent<CrowDecoy>() : null;
            Combat.Trace?.Invoke("CROW_SWAP decoy=" + (dec ? "yes" : "none") + " from=" + from.ToString("0.00")
                + " to=" + to.ToString("0.00") + " authority=" + isAuthority + " server=" + NetworkServer.active);
            // Without a decoy nothing happens, and FixedUpdate still returns to main after
            // SwapTime.
            if (!dec) return;

            // from and to are transform positions, so this offset moves the effect endpoints down
            // to foot level.
            Vector3 shift = characterBody.footPosition - transform.position;   // core→feet
            CrowFx.Swap(from + shift, to + shift, seed);
            ModelHide.For(characterBody, 0.12f);
            dec.SwapLook(from, 0.16f);
            Snd.Sfx("CloneSwap", gameObject);
            Lines.Chatter(characterBody, "swap", Lines.Swap, Lines.SwapChance, Lines.Roll(seed, 5), Lines.ChatterGap);

            if (isAuthority)
            {
                WallRun wr = GetComponent<WallRun>();
                // Any wall attachment is released before teleporting, so the character is not
                // pulled back to the old wall.
                if (wr) wr.DetachForTeleport();
                RoR2.TeleportHelper.TeleportGameObject(gameObject, to);   // KCM-aware local move
                if (characterMotor)
                {
                    // Leftover velocity and root motion are cleared so the body does not keep
                    // moving from its old momentum after arriving.
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.rootMotion = Vector3.zero;
                }
                Combat.Trace?.Invoke("CROW_SWAP moved self to " + transform.position.ToString("0.00")
                    + " error=" + (transform.position - to).magnitude.ToString("0.000"));
            }
            // The server moves the decoy to the owner's old spot, facing the stored direction.
            if (NetworkServer.active) dec.ServerSwap(from, facing);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Crow.SwapTime) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(decoyObj); w.Write(from); w.Write(to); w.Write(facing); w.Write(seed); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); decoyObj = r.ReadGameObject(); from = r.ReadVector3(); to = r.ReadVector3(); facing = r.ReadVector3(); seed = r.ReadUInt16(); }
    }

    /// <summary>
    /// Hides a model for a short window by raising CharacterModel.invisibilityCount at most once
    /// per component.
    /// </summary>
    public sealed class ModelHide : MonoBehaviour
    {
        private CharacterModel cm;
        private float until;
        private bool on;
        public static void For(CharacterBody b, float seconds)
        {
            CharacterModel c = b && b.modelLocator && b.modelLocator.modelTransform
                ? b.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!c) return;
            ModelHide h = c.GetComponent<ModelHide>() ?? c.gameObject.AddComponent<ModelHide>();
            h.cm = c;
            // Overlapping calls extend the window rather than stacking. Example: For(0.12) at t=5
            // sets until to 5.12, and For(0.5) at t=5.05 raises it to 5.55, still with a single
            // increment.
            h.until = Mathf.Max(h.until, Time.time + seconds);
            if (!h.on) { h.on = true; c.invisibilityCount++; }
        }
        private void Update()
        {
            if (on && Time.time >= until) { on = false; if (cm) cm.invisibilityCount--; }
        }
        /// <summary>
        /// Releases the increment if the component is disabled mid-window, so the model is not left
        /// invisible.
        /// </summary>
        private void OnDisable()
        {
            if (on) { on = false; if (cm) cm.invisibilityCount--; }
        }
    }

    public sealed class CrowDecoyMain : BaseState { }
    public sealed class CrowDecoyDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the server arms the decoy's fuse, using KillFuse (0.3 s) with the reason
            // "died".
            if (!NetworkServer.active) return;
            CrowDecoy d = GetComponent<CrowDecoy>();
            if (d) d.ServerArm(Crow.KillFuse, "died");
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
