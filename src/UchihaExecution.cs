/*
 * Runs one hit of a four-hit primary combo and chains into the next. Each entry reads the combo
 * position from a component kept on the body, finds a target in an aim cone, and plays a gesture
 * timed from a Spec. At the hit time, contact effects run on every peer and damage runs on the
 * server. The third and fourth hits also place a clone: ChooseCloneSpot scores positions by how
 * they look from the camera, preferring the screen side not used last. The authority picks stage,
 * target, yaw, side and clone offset in OnEnter and serializes them so other peers build the same
 * strike. FixedUpdate then either starts a new chained instance or returns to the main state.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using ExtraSkillSlots;

namespace ItachiMod {
    public sealed class UchihaExecution : BaseSkillState {
        /// <summary>
        /// One hit's data. bStart, bHit, bEnd and bTail are clip frame marks. pre is the time
        /// before the hit, and post and follow the times after it, all multiplied by Scale. preEase
        /// goes to the gesture. The flags choose kunai display, upper-body-only play and leg
        /// ownership; swing, hit and cutRoll feed sounds and the cut effect.
        /// </summary>
        public sealed class Spec { public string body; public float bStart, bHit, bEnd, bTail, pre, post, follow, preEase = 1.3f; public bool kunai, upperOnly, ownLegs; public string swing, hit; public float cutRoll; }
        /// <summary>
        /// Indexed by stage 0 to 3. Entries 1 and 2 are used only when H2Body or H3Body is empty,
        /// because OnEnter reads H2Spec and H3Spec for those stages.
        /// </summary>
        public static readonly Spec[] Specs = new[] {
            new Spec { body = "cmb00", bStart = 0f, bHit = 6f, bEnd = 12f, bTail = 30f, pre = 0.17f, post = 0.30f, follow = 0.14f, preEase = 1.2f, swing = "KunaiSwing", hit = "HitKick", cutRoll = -12f },
            new Spec { body = "cmb02", bStart = 1f, bHit = 10f, bEnd = 18f, bTail = 36f, pre = 0.25f, post = 0.35f, follow = 0.2f, preEase = 1.35f, swing = "KickSwing", hit = "HitKick", cutRoll = 8f, ownLegs = true },
            new Spec { body = "cmb07", bStart = 0f, bHit = 6f, bEnd = 12f, bTail = 30f, pre = 0.27f, post = 0.40f, follow = 0.20f, preEase = 1.25f, swing = "Shunshin", hit = "HitKick2", cutRoll = -20f, ownLegs = true },
            new Spec { body = "cmb08", bStart = 0f, bHit = 8f, bEnd = 15f, bTail = 33f, pre = 0.36f, post = 0.48f, follow = 0.24f, preEase = 1.5f, swing = "KickSwing", hit = "HitFinal", cutRoll = 0f, ownLegs = true },
        };
        /// <summary>
        /// Built fresh on each read from the static H2 fields when H2Body is set, so tuning changes
        /// take effect on the next entry. follow, ease, sounds and roll are fixed to match
        /// Specs[1].
        /// </summary>
        private static Spec H2Spec => !string.IsNullOrEmpty(H2Body)
            ? new Spec { body = H2Body, bStart = H2Start, bHit = H2Hit, bEnd = H2End, bTail = H2Tail, pre = H2Pre, post = H2Post, follow = 0.2f, preEase = 1.35f, swing = "KickSwing", hit = "HitKick", cutRoll = 8f, ownLegs = true }
            : Specs[1];
        /// <summary>
        /// Same for the third hit. H3Upper makes the gesture upper-body only and gives up leg
        /// ownership, so upperOnly and ownLegs are always opposite here.
        /// </summary>
        private static Spec H3Spec => !string.IsNullOrEmpty(H3Body)
            ? new Spec { body = H3Body, bStart = H3Start, bHit = H3Hit, bEnd = H3End, bTail = H3Tail, pre = H3Pre, post = H3Post, follow = H3Follow, preEase = H3Ease, swing = H3Swing, hit = "HitKick2", cutRoll = H3CutRoll, ownLegs = !H3Upper, upperOnly = H3Upper, kunai = H3Kunai }
            : Specs[2];
        /// <summary>
        /// nextStage is taken modulo this, so after stage 3 the combo wraps: (3 + 1) % 4 = 0.
        /// </summary>
        public const int Hits = 4;
        /// <summary>
        /// The combo position is kept on each body, so characters running this state side by side
        /// keep their own. lastEnd starts at -9 so that the first entry is more than 0.8 s after
        /// it and begins at hit 0.
        /// </summary>
        private sealed class Chain : MonoBehaviour { public float lastEnd = -9f; public int nextStage, lastLabel = -1, sideFlip; }
        /// <summary>
        /// Looks the component up on each read and adds it the first time. The properties below
        /// therefore read and write the body's component rather than this instance, so the values
        /// outlive the state's exit.
        /// </summary>
        private Chain chain => characterBody.GetComponent<Chain>() ?? characterBody.gameObject.AddComponent<Chain>();
        private float lastEnd { get => chain.lastEnd; set => chain.lastEnd = value; }
        private static int lastSlot = -1;
        private int nextStage { get => chain.nextStage; set => chain.nextStage = value; }

        /// <summary>
        /// stage, target, yaw, air, hasLock, side, cloneOut, cloneHas and cloneTarget are
        /// serialized at the end of the file. The authority fills them in OnEnter; other peers
        /// receive them.
        /// </summary>
        public int stage;
        public UnityEngine.Vector3 target;
        public float yaw;
        public bool air, hasLock;
        /// <summary>
        /// In the current placement this holds the chosen clone angle halved and rounded so it fits
        /// an sbyte. For example, -100° is stored as -50 and CloneSpot gets side * 2 = -100 back.
        /// Rounding can shift an odd angle by a degree: 125 becomes 62, then 124. In legacy mode it
        /// is just ±1.
        /// </summary>
        public sbyte side = 1;
        /// <summary>
        /// A click counts toward chaining only after this fraction of duration has passed. It is
        /// passed as the flag to click.Queue.
        /// </summary>
        public static float BufferFrom = 0.25f;
        /// <summary>
        /// A queued hit may leave at this fraction of duration. For stage 0 with Scale 1, that is
        /// 0.86 × 0.47 ≈ 0.40 s. The same fraction feeds the time handed to M1Gate.
        /// </summary>
        public static float ChainAt = 0.86f;
        /// <summary>
        /// While air is set and the body is airborne, FixedUpdate raises any downward velocity
        /// below this value back to it.
        /// </summary>
        public static float AirHold = -3f;
        /// <summary>
        /// Switches placement, victim gathering and arm posing to the alternate branches seen
        /// throughout OnEnter, SpawnClone and Victims.
        /// </summary>
        public static bool LegacyChoreo = false;
        public static bool Clones = true;
        /// <summary>
        /// Extra reach added to the front sweep and lock-on range on the third and fourth hits in
        /// non-legacy mode.
        /// </summary>
        public static float H3Reach = 1.2f, H4Reach = 0.6f;
        public static float LegsHold = 0.5f;
        public static float H3CloneAhead = 1.1f, H3CloneSide = 1.05f;
        public static float H2Yaw = 0f, H2Lean = 0f, H2Upright = 20f;
        public static bool H2KickAim = true;
        /// <summary>
        /// Acquire accepts a hurtbox within LockRange of the core whose distance from the aim line
        /// is at most ConePad + along × tan(ConeDeg).
        /// </summary>
        public static float LockRange = 9f, ConeDeg = 14f, ConePad = 1.2f;
        public static string H3Body = "", H3Swing = "KunaiSwing";
        public static float H3Start = 0f, H3Hit = 3f, H3End = 10f, H3Tail = 31f;
        public static float H3Pre = 0.27f, H3Post = 0.4f, H3Follow = 0.2f, H3Ease = 1.25f, H3CutRoll = -20f;
        public static bool H3Kunai = true, H3Upper = true;
        public static string H2Body = "";
        public static float H2Start = 0f, H2Hit = 2f, H2End = 10f, H2Tail = 34f;
        public static float H2Pre = 0.25f, H2Post = 0.35f;
        public static float H1Roll = -35f, H4Roll = -22f, H4Wind = 0.8f;
        public static float H3Roll = 30f, H4CloneRoll = -30f;
        public static float ChainBlend = 0.11f, FromIdleBlend = 0.07f;
        public static string CloneClip3 = "cmb00", CloneClip4 = "cmb00";
        /// <summary>
        /// Start, hit and end frames for the grounded clone clip on the third and fourth hits.
        /// </summary>
        public static float[] Clone3F = { 0f, 6f, 12f }, Clone4F = { 0f, 6f, 13f };
        /// <summary>
        /// When the body's sweep and the clone both reach one victim, the clone deals CloneShare of
        /// damage and proc and the body deals the rest.
        /// </summary>
        public static float CloneFollow = 0.24f, CloneShare = 0.4f;
        public static float CloneReach = 0.8f, CloneLunge = 2.2f;
        public static float CloneFromFront = 0.5f, CloneThrough = 0.35f;
        public static float H2Post2 = 0.45f, H2Recover = 0.26f, H2HeadUp = 0.85f;
        public static float H2Guard = 1f, H2CapeFlare = 34f;
        public static float H1FromH4Blend = 0.2f;
        public static float CloneHitR = 2.2f, CloneRangeExtra = 3.5f;
        public static float SideDeg = 100f, BehindDeg = 58f, BehindDegTall = 72f, TallTarget = 2.6f;
        public static float FormStep = 0.55f, CloneOver = 0.12f, StrikeAhead = 0.55f;
        public static float NoTargetAhead = 3.2f, NoTargetR = 0.45f;
        public static float CloneGap = 0.62f, CloneNear = 0.35f, CloneStepIn = 0.75f;
        public static float ShoulderH = 1.28f, StandReach = 1.85f;
        public static float CrossTravel = 3.3f, CrossHitAt = 0.76f, FormFrac = 0.82f, FormMax = 0.3f;
        /// <summary>
        /// Shared result buffer for RaycastNonAlloc in Visible. Hits beyond 24 on one ray are not
        /// seen.
        /// </summary>
        private static readonly RaycastHit[] slotHits = new RaycastHit[24];
        public static bool SlotCheck = true;
        public static float VisNeed = 0.6f;
        private int lastLabel { get => chain.lastLabel; set => chain.lastLabel = value; }
        private int sideFlip { get => chain.sideFlip; set => chain.sideFlip = value; }
        private static string lastBlocker = "";
        /// <summary>
        /// Candidate angle offsets from facing. Row 0 holds negative angles and row 1 positive
        /// ones, matching label indexes. ChooseCloneSpot tries each row in random order.
        /// </summary>
        private static readonly float[][] LabelAngles = { new[] { -100f, -80f, -125f, -55f, -35f }, new[] { 100f, 80f, 125f, 55f, 35f } };
        /// <summary>
        /// Outward pushes tried in ascending order, so the closest workable spot wins. cloneOut
        /// stores the chosen value × 10 as a byte: 0, 6, 12 or 20.
        /// </summary>
        private static readonly float[] Extras = { 0f, 0.6f, 1.2f, 2.0f };
        public static float CamSideMargin = 0.6f, BodyR = 0.38f;

        /// <summary>
        /// hitAge is the seconds from entry to the hit and duration the seconds until the state
        /// ends. enterFixed is the fixed time at entry, used for the gate time.
        /// </summary>
        private float hitAge, duration, enterFixed;
        private Spec spec;
        public byte cloneOut;
        public UnityEngine.Vector3 cloneTarget;
        public bool cloneHas;
        /// <summary>
        /// fired and fxFired make the hit logic and the contact effect run once each. queued
        /// records a buffered click. slowLifted makes the slow removal happen once.
        /// </summary>
        private bool fired, queued, slowLifted, fxFired;
        private Gesture gest;
        private OneClick click;
        public bool chained;
        private HurtBox lockOn;
        private StrikeAim aim;
        private CloneActor clone;
        private UnityEngine.Vector3 cloneStrike;
        private bool cloneReach;
        private int lastLabelLog;
        private float lastVisLog;
        /// <summary>
        /// Every timing is multiplied by this. It equals M1Speed divided by attack speed, with
        /// attack speed floored at 0.1. For example, M1Speed 1 and attack speed 2 give 0.5, halving
        /// all times.
        /// </summary>
        private float Scale => Tuning.M1Speed.Value / Mathf.Max(0.1f, attackSpeedStat);

        public override void OnEnter() {
            base.OnEnter();
            if (isAuthority) {
                // The chain continues only if entry comes within 0.8 s of lastEnd, which
                // FixedUpdate sets to the projected end of the previous hit. Entering 0.5 s after
                // it continues at nextStage; entering 1 s after it restarts at 0.
                stage = Time.time - lastEnd < 0.8f ? nextStage : 0;
                UnityEngine.Ray aimRay = GetAimRay();
                // A fresh combo forgets the last screen side, so ChooseCloneSpot may pick either
                // side.
                if (Time.time - lastEnd >= 0.8f) lastLabel = -1;
                target = Acquire(characterBody, aimRay, out lockOn);
                hasLock = lockOn;
                UnityEngine.Vector3 toward = target - characterBody.footPosition; toward.y = 0f;
                // If the target is within 0.2 m of the feet horizontally, the flattened aim
                // direction gives the facing instead.
                if (toward.sqrMagnitude < 0.04f) toward = Aim.Flat(aimRay.direction);
                // Yaw in degrees measured from +z toward +x, so a target straight along +x gives
                // 90.
                yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                // Legacy mode alternates the stored sign on each entry. The stored value starts at
                // 0, which stays 0 when negated, so the first entry becomes 1, then -1, then 1.
                if (LegacyChoreo) { sideFlip = -sideFlip; if (sideFlip == 0) sideFlip = 1; side = (sbyte)sideFlip; }
                else if (Mathf.Clamp(stage, 0, 3) >= 2) {
                    Camera cm = Fx.Cam();
                    // Only the third and fourth hits have a clone. For player bodies with a
                    // camera, its position is the viewpoint. Otherwise a point 4 m behind the aim
                    // origin and 1.5 m up is used.
                    ChooseCloneSpot(cm && characterBody.isPlayerControlled ? cm.transform.position : aimRay.origin - aimRay.direction * 4f + UnityEngine.Vector3.up * 1.5f);
                }
            }
            // Also clamps on non-authority peers, where stage arrives as a byte that could exceed
            // 3.
            stage = Mathf.Clamp(stage, 0, 3);
            spec = stage == 2 ? H3Spec : stage == 1 ? H2Spec : Specs[stage];
            // For stage 0 at Scale 1: hit at 0.17 s and duration 0.17 + 0.30 = 0.47 s. Stage 1
            // uses H2Post2 instead of post while H2Recover is positive.
            hitAge = spec.pre * Scale; duration = (spec.pre + (stage == 1 && H2Recover > 0f ? H2Post2 : spec.post)) * Scale;
            enterFixed = Time.fixedTime; click = new OneClick(chained);
            if (characterDirection) characterDirection.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The aim timer and aim mode are kept slightly past the state's end so facing holds
            // through the recovery.
            characterBody.SetAimTimer(duration + 0.5f); StartAimMode(duration + 0.3f);
            // The slow is set for the whole hit. FixedUpdate lifts it on movement, and OnExit
            // lifts it unless the next state continues the combo.
            ComboSlow.Set(characterBody, duration);
            aim = StrikeAim.Find(target, hasLock, lockOn);
            // A target in the air within reach sets air, which holds the authority's fall.
            if (isAuthority) air = CloneSpot(aim, 0f, 0f).airborne;
            CharVisual v = CharVisual.Find(characterBody);
            if (v && v.Anim && v.Anim[spec.body]) {
                // The clip plays until the hit plus follow time, capped at duration, then holds
                // for the remainder. Stage 0 at Scale 1 plays 0.31 s and holds 0.16 s.
                float playSeconds = Mathf.Min(duration, hitAge + spec.follow * Scale);
                float holdSeconds = Mathf.Max(0f, duration - playSeconds);
                // Frames from bEnd to bTail at 30 fps, played 1.5× faster. Stage 0: (30 − 12) / 30
                // / 1.5 = 0.4 s.
                float tailSeconds = (spec.bTail - spec.bEnd) / 30f / 1.5f * Scale;
                // hitFrac places frame bHit at hitAge within the play window: 0.17 / 0.31 ≈ 0.55
                // for stage 0. The fade-in is capped at half of hitAge so the hit pose is reached
                // in time.
                gest = new Gesture { commit = false, fullBodyWhenStill = !spec.upperOnly, clip = spec.body, startF = spec.bStart, endF = spec.bEnd, hitF = spec.bHit, hitFrac = hitAge / playSeconds, preEase = spec.preEase, tailF = spec.bTail, tailSeconds = tailSeconds, holdSeconds = holdSeconds, playSeconds = playSeconds, duration = playSeconds + holdSeconds + tailSeconds + 0.1f, fadeIn = Mathf.Min(FromIdleBlend, hitAge * 0.5f), fadeOut = 0.14f };
                // Legs follow the clip from the start through play, plus the LegsHold fraction of
                // the hold.
                if (spec.ownLegs) { gest.legsFrom = 0f; gest.legsUntil = playSeconds + holdSeconds * LegsHold; }
                if (stage == 1) {
                    gest.yawDeg = H2Yaw; gest.leanDeg = H2Lean; gest.uprightDeg = H2Upright;
                    gest.headUp = H2HeadUp; gest.guardL = H2Guard; gest.capeFlare = H2CapeFlare;
                    // With a recover time, stage 1 drops the hold and uses H2Recover as the tail
                    // instead. Gesture duration and leg control end with the play window.
                    if (H2Recover > 0f) { gest.holdSeconds = 0f; gest.tailSeconds = H2Recover * Scale; gest.duration = playSeconds + gest.tailSeconds + 0.1f; gest.legsUntil = playSeconds; }
                }
                // The blend into the clip is ChainBlend scaled, capped at 60% of hitAge and
                // floored at 0.03 s. For stage 0 at Scale 1: min(0.11, 0.102) = 0.102 s.
                float blend = Mathf.Max(0.03f, Mathf.Min(ChainBlend * Scale, hitAge * 0.6f));
                // The first hit entered by chaining gets its own longer blend, still capped below
                // hitAge.
                if (stage == 0 && chained && H1FromH4Blend > 0f) blend = Mathf.Min(H1FromH4Blend * Scale, hitAge * 0.95f);
                // Clearing Slash and Kick stops LimbPoint from reading a pose left by a previous
                // hit.
                v.PlayGesture(gest, blend); v.Slash = null; v.Kick = null; v.StrikeGest = gest;
                if (LegacyChoreo) {
                    if (stage == 0 || stage == 3) {
                        SlashArm s = SlashArm.Make(v.Bone);
                        if (s != null) {
                            s.roll = stage == 0 ? H1Roll : H4Roll;
                            s.windMul = stage == 0 ? 1f : H4Wind;
                            s.hitT = hitAge; s.followT = SlashArm.FollowTime * Scale; s.holdUntil = playSeconds; s.scale = Scale; s.aim = aim;
                            v.Slash = s;
                        }
                    }
                }
                if (LegacyChoreo || H2KickAim) {
                    if (stage == 1) {
                        KickAim k = KickAim.Make(v.Bone, "r");
                        if (k != null) { k.hitT = hitAge; k.scale = Scale; k.aim = aim; v.Kick = k; }
                    }
                }
                // Keeps the kunai shown until 0.12 s after the play window.
                if (spec.kunai) v.KunaiUntil = Time.time + playSeconds + 0.12f;
            }
            Snd.Sfx(spec.swing, gameObject);
            if (stage == 1 || stage == 3) Snd.Sfx("Cloth", gameObject);
            // Not limited to the authority: every peer builds the clone from the serialized
            // fields. In legacy mode the call happens on each stage, but SpawnClone returns below
            // stage 2.
            if (LegacyChoreo || (Clones && stage >= 2)) SpawnClone();
            PrimaryVoice.Swing(characterBody, stage, 3, stage == 3 ? "Atk3" : "Atk1", 0.7f);
        }

        /// <summary>
        /// Scans hurtboxes near the core and keeps those at least 0.5 m ahead of the aim origin,
        /// within LockRange of the core, inside the widened cone, and visible from the core or the
        /// aim origin. Score is off-axis over along, plus 0.02 per metre. For example, off-axis 1
        /// at along 5 and 5 m away scores 0.3. With no candidate, best stays null and the result is
        /// 2.6 m ahead of the core on the flattened aim.
        /// </summary>
        public static UnityEngine.Vector3 Acquire(CharacterBody b, UnityEngine.Ray aim, out HurtBox best) {
            best = null; float bestScore = float.MaxValue;
            UnityEngine.Vector3 self = b.corePosition;
            float tan = Mathf.Tan(ConeDeg * Mathf.Deg2Rad);
            UnityEngine.Vector3 bestPos = default;
            foreach (HurtBox h in Combat.Around(b, self, LockRange + 2f)) {
                UnityEngine.Vector3 pos = h.collider ? h.collider.bounds.center : h.transform.position;
                UnityEngine.Vector3 delta = pos - aim.origin;
                float along = UnityEngine.Vector3.Dot(delta, aim.direction);
                if (along < 0.5f) continue;
                float offAxis = (delta - aim.direction * along).magnitude;
                if ((pos - self).magnitude > LockRange) continue;
                // At along 6 with ConeDeg 14, tan ≈ 0.249, so up to 1.2 + 1.5 = 2.7 m off the aim
                // line is accepted.
                if (offAxis > ConePad + along * tan) continue;
                if (!(Combat.Visible(self, pos) || Combat.Visible(aim.origin, pos))) continue;
                float score = offAxis / along + (pos - self).magnitude * 0.02f;
                if (score < bestScore) { bestScore = score; best = h; bestPos = pos; }
            }
            if (best) return bestPos;
            UnityEngine.Vector3 flat = Aim.Flat(aim.direction);
            return self + flat * 2.6f;
        }

        /// <summary>
        /// Flat unit direction from the feet to the target. Within 0.2 m it falls back to the yaw
        /// facing.
        /// </summary>
        private UnityEngine.Vector3 Dir {
            get {
                UnityEngine.Vector3 t = target - characterBody.footPosition; t.y = 0f;
                return t.sqrMagnitude > 0.04f ? t.normalized : Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            }
        }

        /// <summary>
        /// Without a lock, the point is NoTargetAhead metres ahead of the feet and 1 m up. With a
        /// lock it is the acquired target.
        /// </summary>
        private UnityEngine.Vector3 ClonePoint() {
            if (!hasLock) {
                UnityEngine.Vector3 f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                return characterBody.footPosition + f * NoTargetAhead + UnityEngine.Vector3.up;
            }
            return target;
        }

        /// <summary>
        /// Runs on every peer. It fills a CloneSpec from the serialized stage, side, cloneOut and
        /// target fields, then starts the clone.
        /// </summary>
        private void SpawnClone() {
            if (stage < 2) return;
            float sc = Scale;
            UnityEngine.Vector3 front = Quaternion.Euler(0f, yaw, 0f) * UnityEngine.Vector3.forward;
            UnityEngine.Vector3 right = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, front);
            UnityEngine.Vector3 centre = aim.has ? aim.Centre : ClonePoint();
            float tR = aim.has ? aim.Radius : NoTargetR;
            // Floor is the ground within 8 m below the centre, or 1 m below the centre if none is
            // found.
            float floorY = Combat.TryGround(centre, 8f, out UnityEngine.Vector3 grd) ? grd.y : centre.y - 1f;
            float tTop = aim.has ? Mathf.Clamp(centre.y, aim.Bottom + 0.15f, aim.Top - 0.15f) : centre.y;
            // The target counts as airborne when its bottom is more than StandReach above the
            // floor. The clone root then rises to put its shoulders at the target's clamped top.
            bool air = aim.has && aim.Bottom > floorY + StandReach;
            float rootY = air ? Mathf.Max(floorY, tTop - ShoulderH) : floorY;
            // Fewer crows at higher attack speed: above 2.5 gives 5, above 1.6 gives 8, otherwise
            // 12. With two or more clones live the count is capped at 5.
            int crowCount = attackSpeedStat > 2.5f ? 5 : attackSpeedStat > 1.6f ? 8 : 12;
            if (CloneActor.Live >= 2) crowCount = Mathf.Min(crowCount, 5);
            CharVisual self = CharVisual.Find(characterBody);
            CloneSpec s = new CloneSpec { skin = self ? self.ShownSkin : 0, hitIn = hitAge, scale = sc,
                kunai = true, slash = true, aim = aim, crows = crowCount,
                seed = (int)(Time.time * 1000f) + stage,
                form = Mathf.Clamp(hitAge * FormFrac, 0.05f, FormMax), streamCrows = true,
                crowFrom = self ? self.Chest() : characterBody.corePosition };
            if (!LegacyChoreo) {
                // When a secondary target was chosen, the aim is rebuilt from its serialized
                // centre with no hurtbox.
                StrikeAim a = cloneHas ? StrikeAim.Find(cloneTarget, true, null) : aim;
                s.aim = a;
                // side × 2 and cloneOut × 0.1 recover the angle and push ChooseCloneSpot picked,
                // so every peer computes the spot from the same inputs.
                Spot spt = CloneSpot(a, side * 2f, cloneOut * 0.1f);
                bool fReach = spt.reach; bool fTall = spt.tall; float lastDeg = side * 2f;
                centre = spt.c; tR = spt.rT; air = spt.airborne; UnityEngine.Vector3 tgtU = spt.u; UnityEngine.Vector3 contact = spt.contact;
                // Out of reach, the clone strikes an empty point ahead instead of the target.
                if (!fReach) s.aim = new StrikeAim { point = centre, has = false };
                // Inward direction from the contact to the target centre at contact height. If
                // they coincide, it falls back to the spot's inward axis.
                UnityEngine.Vector3 dirIn = (new UnityEngine.Vector3(centre.x, contact.y, centre.z) - contact);
                if (dirIn.sqrMagnitude < 0.01f) dirIn = -tgtU;
                dirIn.Normalize();
                s.from = contact - dirIn * FormStep;
                s.to = contact + dirIn * CloneOver;
                // The clone starts FormStep back and ends CloneOver past the contact. pathHit is
                // where the contact falls on that path: 0.55 / 0.67 ≈ 0.82.
                s.pathHit = FormStep / Mathf.Max(0.01f, FormStep + CloneOver);
                s.facing = Quaternion.LookRotation(dirIn);
                s.follow = CloneFollow * sc;
                s.roll = stage == 2 ? H3Roll : H4CloneRoll;
                s.slash = false; s.thrust = true;
                if (air) { s.clip = "cma01"; s.startF = 1f; s.hitF = 7f; s.endF = 12f; }
                else if (stage == 2) { s.clip = CloneClip3; s.startF = Clone3F[0]; s.hitF = Clone3F[1]; s.endF = Clone3F[2]; }
                else { s.clip = CloneClip4; s.startF = Clone4F[0]; s.hitF = Clone4F[1]; s.endF = Clone4F[2]; }
                // Center of the clone's damage sphere in Victims and the fallback damage position
                // in Strike. A zero value means no clone strike was set.
                cloneStrike = contact + dirIn * StrikeAhead + UnityEngine.Vector3.up * (air ? ShoulderH : 1f);
                cloneReach = fReach;
                if (tR < 0.9f) s.convergeR = 1f;
                Combat.Trace?.Invoke("M1_CLONE stage=" + (stage + 1) + " label=" + "LR"[Mathf.Clamp(lastLabelLog, 0, 1)] + " vis=" + lastVisLog.ToString("0.00") + " blk=" + lastBlocker + " out=" + (cloneOut * 0.1f).ToString("0.0") + " deg=" + lastDeg.ToString("0") + " reach=" + fReach + " tall=" + fTall + " dist=" + (contact - characterBody.footPosition).magnitude.ToString("0.0"));
            }
            else if (stage == 2) {
                // Legacy third hit: the clone stands beside the target, offset sideways by side
                // (±1) and slightly back, then is snapped to CloneGap off the target's surface.
                UnityEngine.Vector3 pos = new UnityEngine.Vector3(centre.x, rootY, centre.z) + right * (side * (tR + CloneGap)) - front * CloneNear;
                pos = Beside(pos, centre);
                UnityEngine.Vector3 facing = (aim.has ? aim.Surface(pos + UnityEngine.Vector3.up * ShoulderH) : centre) - pos; facing.y = 0f;
                if (facing.sqrMagnitude < 0.01f) facing = front;
                facing.Normalize();
                s.from = pos - facing * CloneStepIn; s.to = pos; s.facing = Quaternion.LookRotation(facing);
                s.follow = 0.14f * sc;
                s.roll = H3Roll;
                if (air) { s.clip = "cma01"; s.startF = 1f; s.hitF = 7f; s.endF = 12f; }
                else { s.clip = "cmb01"; s.startF = 3f; s.hitF = 14f; s.endF = 19f; }
            } else {
                UnityEngine.Vector3 line = Beside(new UnityEngine.Vector3(centre.x, rootY, centre.z) + right * (tR + CloneGap), centre);
                s.follow = 0.16f * sc;
                s.pathHit = CrossHitAt;
                // Legacy fourth hit: the clone runs along a line beside the target from front to
                // back. With defaults it starts 3.3 × 0.76 ≈ 2.5 m ahead and ends about 0.8 m
                // behind, reaching the hit at 76% of the path.
                s.from = line + front * (CrossTravel * s.pathHit);
                s.to = line - front * (CrossTravel * (1f - s.pathHit));
                s.facing = Quaternion.LookRotation(-front);
                s.roll = H4CloneRoll;
                s.darkStart = 0.5f;
                // Thin targets pull the clone closer and halve the crows, keeping at least 3.
                if (tR < 0.9f) { s.convergeR = 0.9f; s.crows = Mathf.Max(3, s.crows / 2); }
                if (air) { s.clip = "cma01"; s.startF = 1f; s.hitF = 7f; s.endF = 12f; }
                else { s.clip = "cmb07"; s.startF = 8f; s.hitF = 20f; s.endF = 26f; }
            }
            clone = CloneActor.Play(s);
            Snd.Sfx("Crow", gameObject);
        }

        /// <summary>
        /// c is the target centre and rT its radius. u is the outward direction from it, contact
        /// the ground point for the clone, and rootY the clone root height.
        /// </summary>
        public struct Spot { public UnityEngine.Vector3 c, contact, u; public float rT, rootY; public bool reach, airborne, tall; }
        /// <summary>
        /// Places a candidate clone th degrees around the facing, tR + CloneReach out from the
        /// target centre, plus extra. Reach needs a live target whose surface is within M1Reach +
        /// CloneRangeExtra of the core. Without reach, the spot is built around a point ahead of
        /// the body instead. For example, radius 0.5 with th 0 puts the clone 1.3 m past the centre
        /// along the facing.
        /// </summary>
        private Spot CloneSpot(StrikeAim a, float th, float extra) {
            Spot o = new Spot();
            UnityEngine.Vector3 front = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            UnityEngine.Vector3 centre = a.has ? a.Centre : ClonePoint();
            float tR = a.has ? a.Radius : NoTargetR;
            float floorY = Combat.TryGround(centre, 8f, out UnityEngine.Vector3 grd) ? grd.y : centre.y - 1f;
            float tTop = a.has ? Mathf.Clamp(centre.y, a.Bottom + 0.15f, a.Top - 0.15f) : centre.y;
            bool air = a.has && a.Bottom > floorY + StandReach;
            float rootY = air ? Mathf.Max(floorY, tTop - ShoulderH) : floorY;
            bool reach = a.has && a.Live && (a.Surface(characterBody.corePosition) - characterBody.corePosition).magnitude <= Tuning.M1Reach.Value + CloneRangeExtra;
            if (!reach) {
                centre = characterBody.footPosition + front * NoTargetAhead + UnityEngine.Vector3.up;
                tR = NoTargetR; air = false;
                rootY = Combat.TryGround(centre, 8f, out UnityEngine.Vector3 grd2) ? grd2.y : centre.y - 1f;
            }
            UnityEngine.Vector3 u = Quaternion.AngleAxis(th, Vector3.up) * front;
            UnityEngine.Vector3 pos = new UnityEngine.Vector3(centre.x, rootY, centre.z) + u * (tR + CloneReach);
            // With reach, the spot is moved to sit CloneGap outside the target's surface at
            // shoulder height.
            if (reach) pos = BesideOf(a, pos, centre);
            pos += u * extra;
            UnityEngine.Vector3 contact = pos;
            // Grounded spots are dropped onto ground found within 3 m below a point 1.2 m up.
            if (!air && Combat.TryGround(pos + UnityEngine.Vector3.up * 1.2f, 3f, out UnityEngine.Vector3 grd3)) contact = grd3;
            o.c = centre; o.rT = tR; o.rootY = rootY; o.reach = reach; o.airborne = air; o.u = u; o.contact = contact;
            o.tall = reach && (a.Top - a.Bottom) > TallTarget;
            return o;
        }

        /// <summary>
        /// Runs only on the authority. The pool holds the primary aim and up to three other live
        /// targets with distinct health components, ranked by RankScore. Targets are tried in
        /// order. For each label, extras are tried ascending and angles in shuffled order, keeping
        /// the best visibility and stopping once VisNeed is met. The first target with a label
        /// other than lastLabel at VisNeed wins, picked at random if both qualify. Otherwise the
        /// best such label seen overall is kept.
        /// </summary>
        private void ChooseCloneSpot(UnityEngine.Vector3 cam) {
            UnityEngine.Vector3 core = characterBody.corePosition;
            UnityEngine.Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * UnityEngine.Vector3.forward;
            var seenH = new System.Collections.Generic.HashSet<HealthComponent>();
            var pool = new System.Collections.Generic.List<StrikeAim>();
            StrikeAim primary = StrikeAim.Find(target, hasLock, lockOn);
            pool.Add(primary);
            if (lockOn && lockOn.healthComponent) seenH.Add(lockOn.healthComponent);
            float mx = Tuning.M1Reach.Value + CloneRangeExtra;
            var others = new System.Collections.Generic.List<HurtBox>();
            foreach (HurtBox h in Combat.Around(characterBody, core, mx + 1f))
                if (h && h.healthComponent && h.healthComponent.alive && seenH.Add(h.healthComponent)) others.Add(h);
            others.Sort((x, y) => RankScore(x).CompareTo(RankScore(y)));
            for (int k = 0; k < others.Count && pool.Count < 4; k++) {
                HurtBox h = others[k];
                pool.Add(StrikeAim.Find(h.collider ? h.collider.bounds.center : h.transform.position, true, h));
            }
            float bestV = -1f; int bestL = 0; float bestA = 100f, bestX = 0f; int bestAi = 0;
            for (int ti = 0; ti < pool.Count; ti++) {
                StrikeAim a = pool[ti];
                if (ti > 0 && !(a.has && a.Live)) continue;
                float[] bv = { -1f, -1f };
                float[] ba = { 0f, 0f };
                float[] bx = { 0f, 0f };
                for (int lab = 0; lab < 2; lab++)
                foreach (float extra in Extras) {
                    foreach (float th in Shuffled(LabelAngles[lab])) {
                        Spot sp = CloneSpot(a, th, extra);
                        if (ti > 0 && !sp.reach) continue;
                        // Only candidates that land on this label's screen side count toward it.
                        if (ScreenLabel(cam, sp) != lab) continue;
                        float vis = SlotCheck ? Visible(cam, sp) : 1f;
                        if (vis > bv[lab]) { bv[lab] = vis; ba[lab] = th; bx[lab] = extra; }
                        if (vis >= VisNeed) break;
                    }
                    if (bv[lab] >= VisNeed) break;
                }
                var clear = new System.Collections.Generic.List<int>();
                for (int lx = 0; lx < 2; lx++) if (lx != lastLabel && bv[lx] >= VisNeed) clear.Add(lx);
                if (clear.Count > 0) {
                    int l = clear[UnityEngine.Random.Range(0, clear.Count)];
                    bestV = bv[l]; bestL = l; bestA = ba[l]; bestX = bx[l]; bestAi = ti;
                    break;
                }
                for (int lx = 0; lx < 2; lx++)
                    if (lx != lastLabel && bv[lx] > bestV) { bestV = bv[lx]; bestL = lx; bestA = ba[lx]; bestX = bx[lx]; bestAi = ti; }
            }
            // If no candidate of a usable label scored, the clone goes to the side not used last,
            // at ±100°, on the primary target.
            if (bestV < 0f) { bestL = lastLabel == 0 ? 1 : 0; bestA = bestL == 0 ? -100f : 100f; bestX = 0f; bestAi = 0; }
            // Only a secondary target sets cloneHas. Its centre is then serialized so peers
            // rebuild the same aim.
            this.cloneHas = bestAi > 0;
            if (this.cloneHas) this.cloneTarget = pool[bestAi].Centre;
            // Encoding for serialization: angle -100 becomes side -50, and extra 1.2 becomes
            // cloneOut 12.
            side = (sbyte)Mathf.RoundToInt(bestA / 2f);
            cloneOut = (byte)Mathf.RoundToInt(bestX * 10f);
            lastLabel = bestL; lastLabelLog = bestL; lastVisLog = bestV;

            // Angle from facing in degrees plus 4 per metre of flat distance. A target 30° off at
            // 2 m scores 38.
            float RankScore(HurtBox h) {
                UnityEngine.Vector3 d = (h.collider ? h.collider.bounds.center : h.transform.position) - core; d.y = 0f;
                return UnityEngine.Vector3.Angle(fwd, d) + d.magnitude * 4f;
            }
        }

        /// <summary>
        /// Label 0 when the spot's contact is left of the camera's line to the target centre, and 1
        /// when it is right. Returns 2 when the camera is directly above the centre, which matches
        /// neither label.
        /// </summary>
        private int ScreenLabel(UnityEngine.Vector3 cam, Spot sp) {
            UnityEngine.Vector3 d = sp.c - cam; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return 2;
            d.Normalize();
            UnityEngine.Vector3 right = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, d);
            UnityEngine.Vector3 o = sp.contact - sp.c; o.y = 0f;
            return UnityEngine.Vector3.Dot(o, right) < 0f ? 0 : 1;
        }

        /// <summary>
        /// Returns 0 unless the contact is at least CamSideMargin beyond the body along the
        /// camera's flat view direction. It also returns 0 if any camera sight line to the body at
        /// three heights, or to the target centre when in reach, passes within BodyR of the clone's
        /// vertical span. Otherwise it returns the fraction of five clone sample points with a
        /// clear ray. For example, 3 of 5 gives 0.6, the default VisNeed.
        /// </summary>
        private float Visible(UnityEngine.Vector3 cam, Spot sp) {
            UnityEngine.Vector3 me = characterBody.footPosition;
            UnityEngine.Vector3 camDir = me - cam; camDir.y = 0f;
            if (camDir.sqrMagnitude > 0.01f) {
                camDir.Normalize();
                if (UnityEngine.Vector3.Dot(sp.contact - me, camDir) < CamSideMargin) return 0f;
            }
            UnityEngine.Vector3 lo = sp.contact + UnityEngine.Vector3.up * 0.2f;
            UnityEngine.Vector3 hi = sp.contact + UnityEngine.Vector3.up * 1.75f;
            foreach (float h in new[] { 1.6f, 1.2f, 0.9f }) {
                UnityEngine.Vector3 sight = me + UnityEngine.Vector3.up * h;
                if (SegDist(cam, sight, lo, hi) < BodyR) return 0f;
            }
            if (sp.reach && SegDist(cam, sp.c, lo, hi) < BodyR) return 0f;
            UnityEngine.Vector3 d = sp.contact - cam; d.y = 0f;
            UnityEngine.Vector3 side = d.sqrMagnitude > 0.01f ? UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, d.normalized) : UnityEngine.Vector3.right;
            UnityEngine.Vector3[] pts = {
                sp.contact + UnityEngine.Vector3.up * 1.65f, sp.contact + UnityEngine.Vector3.up * 1.3f, sp.contact + UnityEngine.Vector3.up * 0.95f,
                sp.contact + UnityEngine.Vector3.up * 1.35f + side * 0.22f, sp.contact + UnityEngine.Vector3.up * 1.35f - side * 0.22f
            };
            int visibleCount = 0, total = 0;
            foreach (UnityEngine.Vector3 p in pts) {
                total++;
                UnityEngine.Vector3 v = p - cam; float dist = v.magnitude;
                if (dist < 0.1f) { visibleCount++; continue; }
                // The ray stops 0.15 m short so a surface at the sample point itself does not
                // count. Triggers are included so hurtbox triggers block, while world geometry
                // blocks only when solid.
                int n = Physics.RaycastNonAlloc(cam, v / dist, slotHits, dist - 0.15f,
                    (int)(LayerIndex.entityPrecise.mask | LayerIndex.world.mask), QueryTriggerInteraction.Collide);
                bool blocked = false;
                for (int i = 0; i < n && !blocked; i++) {
                    UnityEngine.Collider c = slotHits[i].collider;
                    if (!c) continue;
                    if (c.GetComponent<RoR2.HurtBox>()) blocked = true;
                    else if (!c.isTrigger && ((1 << c.gameObject.layer) & LayerIndex.world.mask) != 0) blocked = true;
                    // Records the last blocking collider for the clone trace line.
                    if (blocked) lastBlocker = c.name + "@" + slotHits[i].distance.ToString("0.0") + "/" + dist.ToString("0.0");
                }
                if (!blocked) visibleCount++;
            }
            if (total <= 0) return 0f;
            return (float)visibleCount / total;
        }

        /// <summary>
        /// Fisher–Yates shuffle on a copy, so the LabelAngles rows keep their order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<float> Shuffled(float[] a) {
            var l = new System.Collections.Generic.List<float>(a);
            for (int i = l.Count - 1; i > 0; i--) {
                int j = UnityEngine.Random.Range(0, i + 1);
                float t = l[i]; l[i] = l[j]; l[j] = t;
            }
            return l;
        }

        /// <summary>
        /// Shortest distance between segments p1q1 and p2q2, found by clamping the closest-point
        /// parameters to 0–1. Degenerate segments are treated as points, and parallel ones start
        /// from s = 0.
        /// </summary>
        private static float SegDist(UnityEngine.Vector3 p1, UnityEngine.Vector3 q1, UnityEngine.Vector3 p2, UnityEngine.Vector3 q2) {
            UnityEngine.Vector3 u = q1 - p1, v = q2 - p2, w = p1 - p2;
            float a = UnityEngine.Vector3.Dot(u, u), e = UnityEngine.Vector3.Dot(v, v), f = UnityEngine.Vector3.Dot(v, w);
            if (a < 1e-6f && e < 1e-6f) return w.magnitude;
            float s, t;
            if (a < 1e-6f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else {
                float c = UnityEngine.Vector3.Dot(u, w);
                if (e < 1e-6f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else {
                    float b = UnityEngine.Vector3.Dot(u, v);
                    float den = a * e - b * b;
                    s = den > 1e-6f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + u * s - (p2 + v * t)).magnitude;
        }

        /// <summary>
        /// Moves pos to CloneGap outside the target's surface, along the flat direction from the
        /// surface point to pos at shoulder height, and keeps pos's height. If that direction
        /// vanishes, it uses the direction from centre to pos, or returns pos unchanged.
        /// </summary>
        private UnityEngine.Vector3 BesideOf(StrikeAim a, UnityEngine.Vector3 pos, UnityEngine.Vector3 centre) {
            if (!a.has || !a.Live) return pos;
            UnityEngine.Vector3 h = pos + UnityEngine.Vector3.up * ShoulderH;
            UnityEngine.Vector3 s = a.Surface(h);
            UnityEngine.Vector3 dif = h - s; dif.y = 0f;
            if (dif.sqrMagnitude < 0.01f) { dif = pos - centre; dif.y = 0f; if (dif.sqrMagnitude < 0.01f) return pos; }
            UnityEngine.Vector3 o = s + dif.normalized * CloneGap; o.y = pos.y; return o;
        }

        /// <summary>
        /// Same as BesideOf, but uses this state's own aim.
        /// </summary>
        private UnityEngine.Vector3 Beside(UnityEngine.Vector3 pos, UnityEngine.Vector3 centre) {
            if (!aim.has || !aim.Live) return pos;
            UnityEngine.Vector3 h = pos + UnityEngine.Vector3.up * ShoulderH;
            UnityEngine.Vector3 s = aim.Surface(h);
            UnityEngine.Vector3 d = h - s; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) { d = pos - centre; d.y = 0f; if (d.sqrMagnitude < 0.01f) return pos; }
            UnityEngine.Vector3 o = s + d.normalized * CloneGap; o.y = pos.y; return o;
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (isAuthority && air && characterMotor && !characterMotor.isGrounded
                && characterMotor.velocity.y < AirHold) {
                var v = characterMotor.velocity; v.y = AirHold; characterMotor.velocity = v;
            }
            // The contact effect runs on every peer once fixedAge reaches hitAge. Damage in Strike
            // runs only where the server is active.
            if (!fxFired && fixedAge >= hitAge) { fxFired = true; ContactFx(); }
            if (!fired && fixedAge >= hitAge) {
                fired = true;
                if (NetworkServer.active) Strike();
                if (isAuthority) {
                    nextStage = (stage + 1) % Hits;
                    // Records the projected end of this hit. A new entry within 0.8 s of it
                    // continues at nextStage, even if this state is cut short.
                    lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    // Passes entry time plus the ChainAt fraction of duration plus 1.5 fixed
                    // ticks. For a 0.47 s hit entered at t, that is t + 0.40 + 1.5 ticks.
                    M1Gate.Set(characterBody, enterFixed + duration * ChainAt + Time.fixedDeltaTime * 1.5f);
                }
            }
            if (isAuthority && click.Queue(inputBank.skill1, fixedAge > duration * BufferFrom)) queued = true;
            if (isAuthority && fired) {
                // Sprinting after the hit ends the state at once but keeps the chain position, so
                // a click within 0.8 s still continues.
                if (characterBody.isSprinting) {
                    lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    nextStage = (stage + 1) % Hits;
                    Combat.Trace?.Invoke("M1_CUT stage=" + (stage + 1) + " by=sprint");
                    outer.SetNextStateToMain();
                    return;
                }
                // Moving without a buffered click lifts the slow once, after the hit.
                if (!queued && !slowLifted && inputBank.moveVector.sqrMagnitude > 0.04f) {
                    slowLifted = true;
                    ComboSlow.Set(characterBody, 0f);
                }
            }
            // Ends at duration, or earlier at the ChainAt fraction if a click is queued and the
            // hit has fired.
            if (isAuthority && (fixedAge >= duration || (queued && fired && fixedAge >= duration * ChainAt))) {
                lastEnd = Time.time;
                nextStage = (stage + 1) % Hits;
                // The new instance sees Time.time − lastEnd = 0 in OnEnter, so it takes nextStage.
                if (queued) outer.SetNextState(new UchihaExecution { chained = true });
                else outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Untagged form used by ContactFx to decide whether anything was hit.
        /// </summary>
        private List<HurtBox> Victims() {
            return Victims(null, null);
        }
        /// <summary>
        /// Collects one hurtbox per health component. byItachi and byClone, when given, record
        /// which source reached each victim; a health component can be tagged by both sources even
        /// though only its first hurtbox is listed.
        /// </summary>
        private List<HurtBox> Victims(System.Collections.Generic.HashSet<HealthComponent> byItachi, System.Collections.Generic.HashSet<HealthComponent> byClone) {
            CharacterBody b = characterBody;
            var list = new List<HurtBox>();
            var seen = new System.Collections.Generic.HashSet<HealthComponent>();
            UnityEngine.Vector3 fwd = characterDirection ? characterDirection.forward : Dir;
            float reach = Tuning.M1Reach.Value;
            if (LegacyChoreo) {
                if (stage != 2) {
                    float extra = stage == 3 ? 0.5f : 0f;
                    Add(Combat.Front(b, b.footPosition, fwd, reach + extra, 62f, -1f, 2.8f));
                }
                if (stage >= 2) Add(Combat.Around(b, ClonePoint(), stage == 2 ? 2.4f : 2.6f));
            } else {
                float cloneExtra = stage == 2 ? H3Reach : stage == 3 ? H4Reach : 0f;
                Add(Combat.Front(b, b.footPosition, fwd, reach + cloneExtra, 62f, -1f, 2.8f), byItachi);
                // The clone sphere is checked only when SpawnClone set a strike point.
                if (Clones && stage >= 2 && cloneStrike != UnityEngine.Vector3.zero) {
                    Add(Combat.Around(b, cloneStrike, CloneHitR), byClone);
                    // When the clone reached the primary lock rather than a secondary target, the
                    // lock counts as hit by the clone even outside the sphere.
                    if (cloneReach && !cloneHas && lockOn && lockOn.healthComponent && lockOn.healthComponent.alive) {
                        byClone?.Add(lockOn.healthComponent);
                        if (seen.Add(lockOn.healthComponent)) list.Add(lockOn);
                    }
                }
            }
            // The live lock is added when it was missed, or reached only by the clone, and lies
            // within reach + 1.3 plus the stage extra of the core. It is then credited to the
            // body.
            if (lockOn && lockOn.healthComponent && lockOn.healthComponent.alive
                && (!seen.Contains(lockOn.healthComponent) || (byItachi != null && !byItachi.Contains(lockOn.healthComponent)))
                && ((Combat.Point(lockOn, b.corePosition) - b.corePosition).magnitude
                    <= Tuning.M1Reach.Value + 1.3f + (LegacyChoreo ? 0f : stage == 2 ? H3Reach : stage == 3 ? H4Reach : 0f)
                    || (LegacyChoreo && stage >= 2 && (Combat.Point(lockOn, target) - target).magnitude < 3f))) {
                byItachi?.Add(lockOn.healthComponent);
                if (seen.Add(lockOn.healthComponent)) list.Add(lockOn);
            }
            return list;

            // Tags every hurtbox's health component but lists only the first hurtbox per
            // component.
            void Add(IEnumerable<HurtBox> hs, System.Collections.Generic.HashSet<HealthComponent> tag = null) {
                foreach (HurtBox h in hs) {
                    if (!h || !h.healthComponent) continue;
                    tag?.Add(h.healthComponent);
                    if (seen.Add(h.healthComponent)) list.Add(h);
                }
            }
        }

        /// <summary>
        /// Server only. Uses one crit roll for all victims and looks up damage per stage from
        /// Tuning. Each victim is hit by the clone, the body, or both with the damage split. For
        /// example, damage 3 with share 0.4 gives the clone 1.2 and the body 1.8.
        /// </summary>
        private void Strike() {
            CharacterBody b = characterBody;
            float dmg = stage == 0 ? Tuning.M1Hit1.Value : stage == 1 ? Tuning.M1Hit2.Value : stage == 2 ? Tuning.M1Hit3.Value : Tuning.M1Hit4.Value;
            bool crit = b.RollCrit();
            var byMeSet = new System.Collections.Generic.HashSet<HealthComponent>();
            var byClSet = new System.Collections.Generic.HashSet<HealthComponent>();
            var hurt = Victims(byMeSet, byClSet);
            int n = 0, cloneHits = 0;
            bool launch = stage == 3;
            float share = Mathf.Clamp01(CloneShare);
            float proc = Tuning.M1Proc.Value;
            // The clone's damage position is its live strike point if busy, else cloneStrike, else
            // ClonePoint.
            UnityEngine.Vector3 clPos = clone && clone.Busy ? clone.StrikePoint : (cloneStrike != UnityEngine.Vector3.zero ? cloneStrike : ClonePoint());
            foreach (HurtBox h in hurt) {
                UnityEngine.Vector3 hp = Combat.Point(h, b.corePosition);
                UnityEngine.Vector3 push = hp - b.corePosition; push.y = 0f;
                push = push.sqrMagnitude > 0.01f ? push.normalized : Dir;
                CharacterBody tb = h.healthComponent.body;
                // Airborne, flying or motorless targets get no push. Grounded ones are pushed away
                // flat with lift: 1100 on the fourth hit, 260 otherwise.
                UnityEngine.Vector3 force = tb && (tb.isFlying || !tb.characterMotor || !tb.characterMotor.isGrounded)
                    ? Vector3.zero : (push + Vector3.up * (launch ? 0.35f : 0.12f)).normalized * (launch ? 1100f : 260f);
                bool byMe = byMeSet.Contains(h.healthComponent);
                bool byCl = byClSet.Contains(h.healthComponent);
                // A victim tagged by neither source is treated as hit by the body.
                if (!byMe && !byCl) byMe = true;
                if (byCl) {
                    Combat.Source = "M1." + (stage + 1) + ".clone";
                    UnityEngine.Vector3 at = Combat.Point(h, clPos);
                    // A clone-only victim takes full damage and force. When the body also hits,
                    // the clone adds only its share and no force.
                    if (Combat.Deal(b, h, at, byMe ? dmg * share : dmg, byMe ? proc * share : proc, crit, byMe ? UnityEngine.Vector3.zero : force, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary)) cloneHits++;
                    // If the clone's share killed the victim, the body's share is skipped.
                    if (!h || !h.healthComponent || !h.healthComponent.alive) continue;
                }
                if (byMe) {
                    Combat.Source = "M1." + (stage + 1);
                    if (Combat.Deal(b, h, hp, byCl ? dmg * (1f - share) : dmg, byCl ? proc * (1f - share) : proc, crit, force, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary)) n++;
                }
            }
            Combat.Trace?.Invoke("M1_HIT stage=" + (stage + 1) + " victims=" + n + " clone=" + cloneHits + " candidates=" + hurt.Count
                + " lock=" + (lockOn && lockOn.healthComponent && lockOn.healthComponent.body ? lockOn.healthComponent.body.name : "none")
                + " core=" + b.corePosition.ToString("F1") + " t=" + fixedAge.ToString("0.000"));
        }

        /// <summary>
        /// Effect anchor, in priority order: the busy clone's strike point on the third hit, a
        /// posed blade tip, a posed toe, then a point 0.9 m ahead of the core.
        /// </summary>
        private UnityEngine.Vector3 LimbPoint(CharVisual v) {
            CharacterBody b = characterBody;
            UnityEngine.Vector3 fwd = characterDirection ? characterDirection.forward : Dir;
            fwd.y = 0f; fwd.Normalize();
            if (stage == 2 && clone && clone.Busy) return clone.StrikePoint;
            if (v && v.Slash != null && v.Slash.Posed) return v.Slash.BladeTip;
            if (v && v.Kick != null && v.Kick.Posed) return v.Kick.ToePoint;
            return b.corePosition + fwd * 0.9f + UnityEngine.Vector3.up * (stage == 1 ? 0.2f : 0f);
        }

        /// <summary>
        /// Runs on every peer, including non-server ones, and gathers victims locally. The effect
        /// goes on the locked target's surface if it was hit, else on the first victim's nearest
        /// point. On the fourth hit with a busy clone it moves halfway toward the clone's strike.
        /// It is nudged 0.12 m toward the camera.
        /// </summary>
        private void ContactFx() {
            CharacterBody b = characterBody;
            if (!b) return;
            var hit = Victims();
            CharVisual v = CharVisual.Find(b);
            UnityEngine.Vector3 limb = LimbPoint(v);
            bool any = hit.Count > 0;
            UnityEngine.Vector3 p = limb;
            if (any) {
                RoR2.HurtBox lockHB = aim.Live ? aim.col.GetComponent<RoR2.HurtBox>() : null;
                RoR2.HealthComponent lockHC = lockHB ? lockHB.healthComponent : null;
                bool primaryHit = false;
                if (lockHC) foreach (RoR2.HurtBox hh in hit) { if (hh.healthComponent == lockHC) { primaryHit = true; break; } }
                p = primaryHit ? aim.Surface(limb) : Combat.Point(hit[0], limb);
                if (stage == 3 && clone && clone.Busy) {
                    UnityEngine.Vector3 cp = aim.Live ? aim.Surface(clone.StrikePoint) : clone.StrikePoint;
                    p = UnityEngine.Vector3.Lerp(p, cp, 0.5f);
                }
                UnityEngine.Camera cam = Fx.Cam();
                if (cam) p += (cam.transform.position - p).normalized * 0.12f;
            }
            // The fourth hit shows only the finisher, and only on contact. A missed second hit
            // still draws a cut at the limb.
            if (stage == 3) {
                if (any) ItachiFx.Finisher(p, spec.cutRoll);
            } else if (any) {
                ItachiFx.Cut(p, spec.cutRoll, stage == 1 ? 1.7f : 1.25f, 0.13f);
                ItachiFx.Impact(p, false, (int)(Time.time * 977f));
            } else if (stage == 1) {
                ItachiFx.Cut(limb + UnityEngine.Vector3.up * 0.05f, spec.cutRoll, 1.5f, 0.13f);
            }
            if (any) {
                Snd.Sfx(spec.hit, gameObject);
                if (stage == 3) Snd.Sfx("HitKunai2", gameObject);
                // Hit pause freezes the gesture and clone briefly: 0.085 s on the fourth hit,
                // 0.035 s otherwise.
                float hitPause = stage == 3 ? 0.085f : 0.035f;
                if (gest != null) gest.Pause(hitPause);
                if (clone && clone.Busy) clone.Pause(hitPause);
            }
        }

        public override void OnExit() {
            CharVisual v = CharVisual.Find(characterBody);
            // When the next state is another combo hit, the gesture and slow stay for it to
            // replace rather than being ended here.
            if (v && gest != null && !(outer.nextState is UchihaExecution)) v.EndGesture(gest, 0.14f);
            if (!(outer.nextState is UchihaExecution)) {
                ComboSlow.Set(characterBody, 0f);
            }
            base.OnExit();
        }
        /// <summary>
        /// Before hitAge the state yields only to PrioritySkill. In the tick where hitAge is
        /// reached but the hit has not fired, it yields to Skill. After the hit, anything may
        /// interrupt.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired ? InterruptPriority.Any : fixedAge < hitAge ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;

        /// <summary>
        /// Write order must match OnDeserialize. stage goes as a byte, and cloneTarget is sent only
        /// when cloneHas is set.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); w.Write(target); w.Write(yaw); w.Write(air); w.Write(hasLock); w.Write(side); w.Write(cloneOut); w.Write(cloneHas); if (cloneHas) w.Write(cloneTarget); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); target = r.ReadVector3(); yaw = r.ReadSingle(); air = r.ReadBoolean(); hasLock = r.ReadBoolean(); side = r.ReadSByte(); cloneOut = r.ReadByte(); cloneHas = r.ReadBoolean(); if (cloneHas) cloneTarget = r.ReadVector3(); }
    }
}
