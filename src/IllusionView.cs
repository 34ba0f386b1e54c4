/*
 * Gives each illusion lure a client-side visual taken from a static pool of views, capped at
 * MaxViews and reused once a view resets. Begin copies the lure's settings, finds the ground under
 * it and dresses the rig in the owner's skin. From then on LateUpdate runs a timeline on t, the
 * lure's age: the intro plays on the first frame, a crow vortex starts at Eph.FormStart, the copy
 * fades in until Eph.FormEnd and stays fully shown until Eph.BreakAt, and then Break throws
 * missiles at the victims. The view then hides itself and goes back to the pool. The static Live
 * counts views in use, and Flicker is called from the lure's ripple effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    // Client-side look of an illusion lure, taken from a pool: crows gather into a dithered copy
    // of the caster that turns toward the victims, then bursts and throws at them.
    public sealed class IllusionView : MonoBehaviour
    {
        /// <summary>
        /// Holds every view built so far, busy or idle; destroyed entries are skipped by the null
        /// checks.
        /// </summary>
        private static readonly List<IllusionView> pool = new List<IllusionView>();
        public static int MaxViews = 8;
        /// <summary>
        /// Raised in Begin and lowered on reset; Break reads it to use fewer crows when many views
        /// are playing.
        /// </summary>
        public static int Live;

        private IllusionLure lure;
        private CharacterBody[] victims;
        private Transform rig;
        private Animation anim;
        private AnimationClip idle;
        private Renderer[] rends;
        private Color[] baseCol;
        private MaterialPropertyBlock mpb;
        /// <summary>
        /// Copied from the lure's localStart, so t matches the lure's real age even on a client
        /// that joined late.
        /// </summary>
        private float start;
        private float flickerUntil;
        private int seed;
        private int nShur;
        /// <summary>
        /// Ground point the copy stands on, and the origin for crows, the ground ring and the Chest
        /// height.
        /// </summary>
        private Vector3 spot;
        private Quaternion facing;
        private bool introPlayed;
        private bool gather;
        private bool broke;
        private bool quiet;
        private bool busy;
        private float lastSeen;
        private Renderer ring;
        private Transform ringT;
        private MaterialPropertyBlock ringMpb;

        /// <summary>
        /// Both materials are created on first use and shared by every view.
        /// </summary>
        private static Material ground;
        private static Material ripple;

        private static Material GroundMat
        {
            get
            {
                if (!ground)
                {
                    ground = Fx.Additive(Fx.Ring);
                    ground.SetColor("_TintColor", new Color(0.5f, 0.03f, 0.06f, 1f));
                }
                return ground;
            }
        }

        public static Material RippleMat
        {
            get
            {
                if (!ripple)
                {
                    ripple = Fx.Additive(Fx.Ring);
                    ripple.SetColor("_TintColor", new Color(0.75f, 0.05f, 0.08f, 0.9f));
                }
                return ripple;
            }
        }

        /// <summary>
        /// If every pooled view is busy and the pool is at MaxViews, the lure gets no visual.
        /// </summary>
        public static void Begin(IllusionLure l)
        {
            if (!l)
            {
                return;
            }
            IllusionView v = pool.FirstOrDefault(x => x && !x.busy);
            if (!v)
            {
                // Only live entries count toward the cap, although destroyed ones stay in the list
                // until Warm removes them.
                if (pool.Count(x => x) >= MaxViews)
                {
                    return;
                }
                GameObject go = new GameObject("ItachiIllusion");
                UnityEngine.Object.DontDestroyOnLoad(go);
                v = go.AddComponent<IllusionView>();
                v.Build();
                pool.Add(v);
            }
            v.lure = l;
            v.start = l.localStart;
            v.seed = l.seed;
            // Clamped to at least 1, so Break throws one or more missiles per victim.
            v.nShur = Mathf.Max(1, l.nShur);
            v.victims = l.Victims();
            // The lure sits one unit above the cast foot, so this is the foot point; a ground hit
            // within 6 m below replaces it.
            v.spot = l.transform.position + Vector3.down;
            // Starts out facing the cast direction; LateUpdate turns it toward the victims.
            v.facing = Quaternion.Euler(0f, l.yaw, 0f);
            if (Physics.Raycast(l.transform.position + Vector3.up, Vector3.down, out RaycastHit below,
                                6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                v.spot = below.point;
            }
            CharVisual lv = CharVisual.Find(l.Owner);
            // Falls back to skin 0 when the owner has no CharVisual.
            Rigs.Wear(v.rig, lv ? lv.ShownSkin : 0);
            // Clears the flags left over from the view's previous use.
            v.introPlayed = v.gather = v.broke = v.quiet = false;
            v.busy = true;
            v.lastSeen = Time.time;
            v.gameObject.SetActive(true);
            // Stays hidden until the form phase raises alpha.
            v.SetShown(0f, 0f);
            Live++;
        }

        // Builds pooled views ahead of the first lure.
        public static void Warm(int n)
        {
            // Builds nothing in batch mode.
            if (Application.isBatchMode)
            {
                return;
            }
            pool.RemoveAll(x => !x);
            // Builds up to min(n, MaxViews) views; Warm(20) with MaxViews 8 leaves 8 views.
            while (pool.Count < Mathf.Min(n, MaxViews))
            {
                GameObject go = new GameObject("ItachiIllusion");
                UnityEngine.Object.DontDestroyOnLoad(go);
                IllusionView v = go.AddComponent<IllusionView>();
                v.Build();
                pool.Add(v);
                // Kept inactive until Begin claims it.
                go.SetActive(false);
            }
        }

        private void Build()
        {
            GameObject rigged = Rigs.Instantiate(transform);
            rigged.SetActive(true);
            rig = rigged.transform;
            transform.localScale = Vector3.one * 1.1f;
            anim = rigged.GetComponent<Animation>();
            if (anim)
            {
                anim.Stop();
                // The Animation component stays off; LateUpdate samples the idle clip by hand
                // instead.
                anim.enabled = false;
            }
            idle = anim ? anim.GetClip("nut0") : null;

            // Outline shells stay hidden; the remaining renderers get the dithered fade material.
            foreach (Renderer r in rigged.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.EndsWith("_outline"))
                {
                    r.enabled = false;
                }
            }
            rends = rigged.GetComponentsInChildren<Renderer>(true).Where(x => !x.name.EndsWith("_outline")).ToArray();
            foreach (Renderer r in rends)
            {
                r.sharedMaterial = Rigs.DitherMat(r.sharedMaterial);
            }
            // baseCol is index-aligned with rends, with white for materials that have no _Color.
            baseCol = rends.Select(x => x.sharedMaterial && x.sharedMaterial.HasProperty("_Color")
                                        ? x.sharedMaterial.color : Color.white).ToArray();
            mpb = new MaterialPropertyBlock();

            // Ground ring under the illusion.
            GameObject plate = Fx.Quad(null, GroundMat, "ItachiIllusionGround");
            plate.transform.SetParent(transform, false);
            ring = plate.GetComponent<Renderer>();
            ringT = plate.transform;
            ringMpb = new MaterialPropertyBlock();
        }

        /// <summary>
        /// shown goes to _Fade and turns renderers off at or below 0.01; tint scales only the RGB,
        /// so tint 0.4 on (1, 0.5, 0) gives (0.4, 0.2, 0) with alpha unchanged.
        /// </summary>
        private void SetShown(float shown, float tint)
        {
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer r = rends[i];
                if (!r)
                {
                    continue;
                }
                r.enabled = shown > 0.01f;
                // Cleared on each pass because one block is shared by all renderers.
                mpb.Clear();
                mpb.SetFloat("_Fade", shown);
                Color b = baseCol[i];
                mpb.SetColor("_Color", new Color(b.r * tint, b.g * tint, b.b * tint, b.a));
                r.SetPropertyBlock(mpb);
            }
        }

        // Briefly flickers every busy view standing within 3 m of the struck lure.
        public static void Flicker(Vector3 lurePos)
        {
            foreach (IllusionView v in pool)
            {
                if (!v || !v.busy)
                {
                    continue;
                }
                // Compares squared distances: 9 is 3 m squared.
                if ((v.spot - lurePos).sqrMagnitude < 9f)
                {
                    v.flickerUntil = Time.time + 0.18f;
                }
            }
        }

        private Vector3 Chest
        {
            get { return spot + Vector3.up * 1.15f; }
        }

        private void LateUpdate()
        {
            if (!busy)
            {
                return;
            }
            // Time since the lure was born, in seconds.
            float t = Time.time - start;

            // Follows the ground under the lure for as long as it exists.
            if (lure && !lure.gone)
            {
                lastSeen = Time.time;
                if (Physics.Raycast(lure.transform.position + Vector3.up, Vector3.down, out RaycastHit f,
                                    6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Moves halfway to the new ground point each frame, which smooths out jumps.
                    spot = Vector3.Lerp(spot, f.point, 0.5f);
                }
            }
            else if (!broke && t < Eph.BreakAt - 0.35f)
            {
                // The lure is gone well before the break: collapse into crows quietly and skip
                // to the end without throwing anything.
                quiet = true;
                broke = true;
                Crows.Burst(spot, 6, Vector3.zero, seed + 5);
                ItachiFx.Feathers(Chest, 4, 0.3f, Vector3.zero);
                // Rewinding start keeps t equal to BreakAt on later frames, so the reset follows as
                // usual. No gather starts, and the copy, hidden or half formed, drops out at once.
                gather = true;
                start = Time.time - Eph.BreakAt;
                t = Eph.BreakAt;
            }

            // Runs once per Begin: a ripple and a mark over each victim's head, and crows
            // streaming back toward the chest.
            if (!introPlayed)
            {
                introPlayed = true;
                int k = 0;
                foreach (CharacterBody body in victims.Where(x => x))
                {
                    Vector3 head = Eph.Head(body);
                    float size = Eph.Size(body);
                    // k * 37 gives each victim's ripple a different starting rotation.
                    ItachiFx.Quad(RippleMat, head, Mathf.Min(0.9f, size * 0.32f), 0.35f, k * 37f, 1.7f, 0f, null, 2.2f);
                    ItachiFx.Quad(Deception.MarkMat, head + Vector3.up * 0.05f, Mathf.Min(0.3f, size * 0.18f),
                                  0.3f, 0f, 1.15f, 220f, null, 1.8f);
                    // Only the first ten victims send crows: three each for the first four and two
                    // for the rest.
                    if (k < 10)
                    {
                        Crows.Stream(head + UnityEngine.Random.insideUnitSphere * 0.6f, Chest,
                                     k < 4 ? 3 : 2, 0.8f, seed + 11 * k);
                    }
                    k++;
                }
                Snd.Sfx("EphForm", gameObject);
            }

            // The vortex starts once; a quiet collapse sets gather first, so it never starts.
            if (!gather && t >= Eph.FormStart)
            {
                gather = true;
                Crows.Vortex(spot, 7, Eph.FormEnd - Eph.FormStart, seed + 3, 1.7f, 2.8f, 0.85f);
            }

            float alpha;
            float tint;
            if (t < Eph.FormStart)
            {
                alpha = 0f;
                tint = 0.1f;
            }
            else if (t < Eph.FormEnd)
            {
                // u runs from 0 to 1 across the form phase; at u = 0.5, alpha is 0.325 and tint is
                // about 0.21.
                float u = (t - Eph.FormStart) / (Eph.FormEnd - Eph.FormStart);
                alpha = Mathf.Lerp(0.1f, 1f, u * u);
                tint = Mathf.Lerp(0.1f, 1f, u * u * u);
            }
            else if (t < Eph.BreakAt)
            {
                alpha = 1f;
                tint = 1f;
            }
            else
            {
                // Fades out over 0.16 s after the break (at once after a quiet collapse), with the
                // tint dropping to 0.4.
                float u = quiet ? 1f : Mathf.Clamp01((t - Eph.BreakAt) / 0.16f);
                alpha = 1f - u;
                tint = 1f - 0.6f * u;
            }
            if (Time.time < flickerUntil)
            {
                // While a flicker lasts, alpha is scaled by a factor between 0.35 and 0.65.
                alpha *= 0.35f + 0.3f * Mathf.Abs(Mathf.Sin(Time.time * 60f));
            }

            Vector3 at = Vector3.zero;
            int n = 0;
            // Averages the core positions of the victims that still exist.
            foreach (CharacterBody b in victims)
            {
                if (b)
                {
                    at += b.corePosition;
                    n++;
                }
            }
            if (n > 0)
            {
                Vector3 look = at / n - spot;
                look.y = 0f;
                // Keeps the current facing when the victims' centre is within 0.1 m horizontally.
                if (look.sqrMagnitude > 0.01f)
                {
                    // Eased toward the victims' centre rather than snapped.
                    facing = Quaternion.Slerp(facing, Quaternion.LookRotation(look), 1f - Mathf.Exp(-Time.deltaTime * 6f));
                }
            }
            transform.SetPositionAndRotation(spot, facing);

            if (idle)
            {
                // Samples the idle clip without letting it move the rig root.
                Vector3 p = rig.localPosition;
                Quaternion q = rig.localRotation;
                // seed % 7 offsets each lure's idle phase; a negative seed gives a negative
                // remainder, which Mathf.Repeat wraps back into the clip's length.
                idle.SampleAnimation(rig.gameObject, Mathf.Repeat(t + seed % 7, idle.length));
                // Restores the rig root so that sampling only poses the limbs.
                rig.localPosition = p;
                rig.localRotation = q;
            }
            SetShown(alpha, tint);

            if (ringT)
            {
                ringT.position = spot + Vector3.up * 0.06f;
                // Lying flat and turning slowly.
                ringT.rotation = Quaternion.Euler(90f, t * 25f, 0f);
                // The ring pulses between 1.42 and 1.58 in scale.
                ringT.localScale = Vector3.one * (1.5f + 0.08f * Mathf.Sin(t * 5f));
                ringMpb.SetColor("_TintColor", new Color(0.5f, 0.03f, 0.06f, 0.45f * alpha));
                ring.SetPropertyBlock(ringMpb);
                // The ring's alpha follows the copy's alpha at 45 %, and the ring is turned off
                // once the copy is nearly invisible.
                ring.enabled = alpha > 0.02f;
            }

            // Break runs once per use, at the first frame that reaches BreakAt.
            if (!broke && t >= Eph.BreakAt)
            {
                broke = true;
                Break();
            }
            // Resets no sooner than 0.25 s after the break; while the lure still exists, it waits
            // until 2 s after the break.
            if (t >= Eph.BreakAt + 0.25f)
            {
                bool reset = !lure || lure.gone || t > Eph.BreakAt + 2f;
                if (reset)
                {
                    busy = false;
                    SetShown(0f, 0f);
                    gameObject.SetActive(false);
                    // Live falls here, and only on reset, so it matches the earlier rise in Begin.
                    Live--;
                }
            }
        }

        private void Break()
        {
            // Uses 7 crows instead of 12 when more than three views are live.
            Crows.Burst(spot, Live > 3 ? 7 : 12, Vector3.up * 0.3f, seed + 9);
            ItachiFx.Feathers(Chest, 10, 0.45f, Vector3.zero);
            ItachiFx.Quad(ItachiFx.SmokeMat, Chest, 1.5f, 0.35f, seed % 360, 1.8f, 30f, null, 1.1f);
            Snd.Sfx("EphThrow", gameObject);
            Snd.Sfx("Wing", gameObject);

            // A quiet break throws nothing; otherwise every victim gets nShur missiles launched
            // from around the chest.
            if (quiet)
            {
                return;
            }
            // Seeded from the lure's seed, so every client draws the same launch offsets.
            System.Random r = new System.Random(seed);
            int victimIndex = 0;
            foreach (CharacterBody body in victims)
            {
                if (!body)
                {
                    continue;
                }
                // Each surviving victim gets nShur missiles; the first missile of each victim
                // passes true for its fourth argument.
                for (int i = 0; i < nShur; i++)
                {
                    // Offsets lie within ±0.4 on x and z, and from −0.4 to 0.48 on y, around the
                    // chest.
                    Vector3 from = Chest + new Vector3((float)r.NextDouble() - 0.5f, (float)r.NextDouble() * 1.1f - 0.5f,
                                                       (float)r.NextDouble() - 0.5f) * 0.8f;
                    // victimIndex counts only the victims that still exist here, so the per-missile
                    // seeds are taken from that count.
                    EphMissiles.Launch(from, body, Eph.Flight(i), i == 0, seed + 31 * victimIndex + i, i);
                }
                victimIndex++;
            }
        }
    }
}
