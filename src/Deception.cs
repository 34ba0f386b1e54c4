/*
 * Manages a timed "Deceived" debuff that turns an attacker's next primary or secondary hit on the
 * marked body into a boosted critical, and draws a floating sigil over each marked body. Build
 * must run first: Apply, Prime and the overlay treat a null Deceived as switched off and do
 * nothing. On the server, Apply places the mark. Prime raises a qualifying hit before it lands,
 * and Settle spends the mark afterwards and emits PayoffFx, which Prepare must have created.
 * InstallMarks starts a persistent overlay that scans for marked bodies, gives each a pooled sigil
 * and glow quad, and drops them when the mark ends.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ItachiMod
{
    // PASSIVE - DECEPTION: Itachi knows the move before it is made. A primary or secondary strike on a deceived foe is
    // foreseen - it lands as a critical, heavier by Tuning.DeceiveBonus - and landing it spends the mark.
    public static class Deception
    {
        // The marked foe.
        public static BuffDef Deceived;
        /// <summary>
        /// Registered by Build with the same debuff settings as Deceived, but with its own colour
        /// and icon.
        /// </summary>
        public static BuffDef Burning;

        /// <summary>
        /// Running totals: Applied grows on each successful Apply, and Payoffs on each Settle that
        /// spends a mark.
        /// </summary>
        public static int Payoffs, Applied;
        public static GameObject PayoffFx;

        public static void Build()
        {
            Deceived = Buff("ItachiDeceived", new Color(0.86f, 0.12f, 0.14f), "passive_deception");
            Burning = Buff("ItachiAmaterasu", new Color(0.32f, 0.1f, 0.38f), "r_amaterasu");
        }

        /// <summary>
        /// canStack false keeps a body at one stack at most, so HasBuff and a single removal are
        /// enough to track the mark.
        /// </summary>
        static BuffDef Buff(string name, Color c, string icon)
        {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.buffColor = c; b.canStack = false; b.isDebuff = true;
            b.isHidden = false;      // let RoR2's own buff strip carry it - Marks draws the floating mark
            b.isCooldown = false;
            b.iconSprite = Media.Icon(icon);
            Plugin.Buffs.Add(b);
            return b;
        }

        /// <summary>Server: mark the victim as deceived for the given seconds.</summary>
        public static void Apply(CharacterBody victim, CharacterBody by, float seconds, string why)
        {
            // Only the server marks. A zero or negative duration is ignored, as are missing
            // bodies.
            if (!NetworkServer.active || !Deceived || !victim || !by || seconds <= 0f)
                return;
            if (!Combat.TargetBody(victim, by))
                return;
            // Clearing first makes a re-application set the remaining time to exactly `seconds`. A
            // 1s leftover refreshed with 4 becomes 4s, and a 6s leftover also becomes 4s.
            victim.ClearTimedBuffs(Deceived);
            victim.AddTimedBuff(Deceived, seconds);
            Applied++;
            Combat.Trace?.Invoke("DECEIVED apply " + victim.name + " by=" + why + " s=" + seconds.ToString("0.0"));
        }

        /// <summary>The hit is about to land: mark it as a critical and set the bonus. Only primary and secondary hits qualify.</summary>
        public static bool Prime(DamageInfo info, HealthComponent hc, DamageSource src)
        {
            // && binds tighter than ||, so the slot test reads as "neither Primary nor Secondary".
            // Any other damage source is never primed.
            if (!Deceived || info == null || !hc || !hc.body || src != DamageSource.Primary && src != DamageSource.Secondary)
                return false;
            if (!hc.body.HasBuff(Deceived))
                return false;
            // With DeceiveBonus at 0.5, a 100 damage hit becomes 150 and is flagged critical.
            // Prime leaves the buff in place; returning true tells the caller the hit is primed.
            info.crit = true;
            info.damage *= 1f + Tuning.DeceiveBonus.Value;
            return true;
        }

        /// <summary>The hit has settled: spend the mark. A rejected hit spends nothing, and says so.</summary>
        public static void Settle(DamageInfo info, HealthComponent hc, DamageSource src)
        {
            // A null health component or body counts the same as a rejected hit: the mark is kept
            // and only a trace line is written.
            CharacterBody b = hc ? hc.body : null;
            if (info.rejected || !b)
            {
                Combat.Trace?.Invoke("DECEIVED kept (hit rejected) " + (b ? b.name : "?") + " slot=" + src);
                return;
            }
            // ClearTimedBuffs drops the timed stack, and RemoveBuff catches a stack that was added
            // without a timer. Together they leave the body unmarked either way.
            b.ClearTimedBuffs(Deceived);
            if (b.HasBuff(Deceived)) b.RemoveBuff(Deceived);
            Payoffs++;
            // PayoffFx stays null until Prepare has run.
            Fx.Emit(PayoffFx, info.position, 1f, b.corePosition, 0f, null);
            Combat.Trace?.Invoke("DECEIVED payoff " + b.name + " slot=" + src + " dmg=" + info.damage.ToString("0.0"));
        }

        public static void Prepare()
        {
            // Each payoff effect instance gets a PayoffView, which plays the visuals when the
            // instance starts.
            PayoffFx = Fx.MakeEffect("ItachiDeceivedPayoff", g => { g.AddComponent<PayoffView>(); });
        }

        class PayoffView : MonoBehaviour
        {
            /// <summary>
            /// Centres on the effect data's origin when there is one, and otherwise on its own
            /// position. It plays sound and particles once and destroys itself after 0.5s.
            /// </summary>
            void Start()
            {
                EffectComponent ec = GetComponent<EffectComponent>();
                Vector3 o = ec && ec.effectData != null ? ec.effectData.origin : transform.position;
                ItachiFx.Quad(MarkMat, o, 1.25f, 0.32f, Random.value * 360f, 1.9f, 140f, null, 1.4f);
                ItachiFx.Quad(ItachiFx.Flash, o, 0.7f, 0.1f, 0f, 1.5f, 0f, null, 1.8f);
                ItachiFx.Feathers(o, 4, 0.2f, Vector3.up * 0.5f);
                Snd.Sfx("Deceive", gameObject);
                Destroy(gameObject, 0.5f);
            }
        }

        // The mark: a sigil floating over every deceived enemy's head, facing the camera and drawn through walls.
        static Texture2D markTex;
        static Material markMat;
        static Material markGlow;
        /// <summary>
        /// Built once on first access and cached. Pixel coordinates are normalised so the centre
        /// (31.5) maps to 0 and the edges to ±1, with r the distance in those units. For example,
        /// pixel (63, 31.5) gives r = 1.
        /// </summary>
        public static Texture2D MarkTex {
            get {
                if (markTex)
                    return markTex;
                markTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
                Color[] px = new Color[64 * 64];
                float c = (64 - 1) * 0.5f;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = (x - c) / c, dy = (y - c) / c;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        Color k = new Color(0.85f, 0.06f, 0.08f);
                        // A dark outer ring around a translucent crimson disc, with a dark dot at the centre.
                        float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.1f);
                        // Inside r = 0.8 the disc is half transparent, alpha 0.55.
                        float fill = r < 0.8f ? 0.55f : 0f;
                        float a = Mathf.Max(ring, fill);
                        if (ring > 0.5f) k = new Color(0.08f, 0.02f, 0.03f);
                        // The dot is fully dark within r = 0.11 and gone by r = 0.16.
                        float core = Mathf.Clamp01((0.16f - r) / 0.05f);
                        if (core > 0f) { k = Color.Lerp(k, new Color(0.05f, 0.01f, 0.02f), core); a = Mathf.Max(a, core); }
                        // Three commas around the centre, each a dot with a short tail trailing it.
                        for (int j = 0; j < 3; j++)
                        {
                            // 2.0944 rad is a third of a turn, so the three heads sit 120° apart,
                            // starting at 0.3 rad, on a circle of radius 0.48.
                            float ang = j * 2.0944f + 0.3f;
                            Vector2 head = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 0.48f;
                            float dh = Vector2.Distance(new Vector2(dx, dy), head);
                            // A head is solid within 0.11 of its centre and fades out by 0.15.
                            float blob = Mathf.Clamp01((0.15f - dh) / 0.04f);
                            Vector2 next = new Vector2(Mathf.Cos(ang + 0.5f), Mathf.Sin(ang + 0.5f)) * 0.48f;
                            // The tail is centred 60% of the way toward a point 0.5 rad further
                            // round. It is solid within 0.04 and gone by 0.07.
                            float dTail = Vector2.Distance(new Vector2(dx, dy), Vector2.Lerp(head, next, 0.6f));
                            float tail = Mathf.Clamp01((0.07f - dTail) / 0.03f);
                            float m = Mathf.Max(blob, tail);
                            if (m > 0f) { k = Color.Lerp(k, new Color(0.05f, 0.01f, 0.02f), m); a = Mathf.Max(a, m); }
                        }
                        // Feather the outer edge of the disc.
                        px[y * 64 + x] = new Color(k.r, k.g, k.b, a * Mathf.Clamp01((1f - r) / 0.06f));
                    }
                }
                markTex.SetPixels(px);
                // Apply(true) uploads the pixels and rebuilds the mipmap chain.
                markTex.Apply(true);
                markTex.wrapMode = TextureWrapMode.Clamp;
                return markTex;
            }
        }

        public static Material MarkMat {
            get
            {
                // Created once from MarkTex. ZTest Always draws it over scene geometry, and queue
                // 3100 places it after the glow's 3099, so the sigil sits on top of its glow.
                if (!markMat)
                {
                    markMat = Fx.AlphaTex(MarkTex);
                    // Per-mark fading is done through a property block on each renderer, so this
                    // shared material is never changed after setup.
                    markMat.SetColor("_TintColor", Color.white);    // WHITE tint: the texture carries the colour.
                    markMat.renderQueue = 3100;
                    markMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                }
                return markMat;
            }
        }

        static Material MarkGlow {
            get {
                if (!markGlow) { markGlow = Fx.Additive(Fx.Soft); markGlow.SetColor("_TintColor", new Color(0.55f, 0.04f, 0.05f, 0.7f)); markGlow.renderQueue = 3099; markGlow.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always); }
                return markGlow;
            }
        }

        // The one place where deceived enemies are watched and their marks drawn.
        public static void InstallMarks()
        {
            GameObject held = new GameObject("ItachiDeceivedMarks");
            UnityEngine.Object.DontDestroyOnLoad(held);
            held.AddComponent<Marks>();
        }

        /// <summary>
        /// Each Mark pairs a sigil quad with a glow quad. It lives either in `live` (following a
        /// body) or in `free` (hidden and waiting for reuse).
        /// </summary>
        sealed class Marks : MonoBehaviour
        {
            sealed class Mark
            {
                public CharacterBody body;
                public Transform sigil, glow;
                public Renderer r, gr;
                public float born;
                public MaterialPropertyBlock mpb;
            }

            readonly List<Mark> live = new List<Mark>();
            readonly Stack<Mark> free = new Stack<Mark>();
            /// <summary>
            /// The time of the next scan for newly marked bodies.
            /// </summary>
            float scan;
            /// <summary>
            /// Records the live count before this frame's removals, so a mark dropped this frame is
            /// still counted.
            /// </summary>
            public static int Shown;

            void LateUpdate()
            {
                if (!Deceived)
                    return;
                // New marks are picked up on a 0.2s scan, at most 40 at a time.
                if (Time.time >= scan)
                {
                    scan = Time.time + 0.2f;
                    foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                    {
                        // Bodies that already have a live mark are skipped, so each body gets one
                        // sigil at most.
                        if (!b || !b.HasBuff(Deceived) || live.Exists(x => x.body == b))
                            continue;
                        // Once 40 are live, the scan stops. Remaining marked bodies are picked up
                        // by a later scan after a slot frees.
                        if (live.Count >= 40)
                            break;
                        Mark m = free.Count > 0 ? free.Pop() : Make();
                        m.body = b;
                        m.born = Time.time;
                        m.sigil.gameObject.SetActive(true);
                        m.glow.gameObject.SetActive(true);
                        live.Add(m);
                    }
                }
                Camera cam = Fx.Cam();
                Shown = live.Count;
                // Walking backwards lets RemoveAt run without skipping the next entry.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Mark m = live[i];
                    // A mark is dropped when its body is gone, the buff has ended, or the body is
                    // dead. Its quads are hidden and pushed back for reuse.
                    if (!m.body || !m.body.HasBuff(Deceived) || !m.body.healthComponent || !m.body.healthComponent.alive)
                    {
                        m.body = null;
                        m.sigil.gameObject.SetActive(false);
                        m.glow.gameObject.SetActive(false);
                        live.RemoveAt(i);
                        free.Push(m);
                        continue;
                    }
                    Bounds bb = Eph.Bounds(m.body);
                    // The size follows the body's width. A 2-unit-wide body gives 0.22, and the
                    // result is clamped to 0.18–0.42. The sigil floats 0.7 sizes plus 0.12 above
                    // the top.
                    float size = Mathf.Clamp(bb.size.x * 0.11f, 0.18f, 0.42f);
                    Vector3 pos = new Vector3(bb.center.x, bb.max.y + size * 0.7f + 0.12f, bb.center.z);
                    // Fade goes from 0 to 1 over the first 0.15s. The sigil starts at 1.6× scale
                    // and shrinks to 1×, pulsing ±8% at 6 rad/s.
                    float fade = Mathf.Clamp01((Time.time - m.born) / 0.15f);
                    float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 6f);
                    m.sigil.position = pos;
                    m.glow.position = pos;
                    if (cam)
                    {
                        // Both quads face the camera, and the sigil also spins 40°/s in the screen
                        // plane. With no camera they keep their last rotation.
                        m.sigil.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, Time.time * 40f);
                        m.glow.rotation = cam.transform.rotation;
                    }
                    m.sigil.localScale = Vector3.one * size * pulse * Mathf.Lerp(1.6f, 1f, fade);
                    m.glow.localScale = Vector3.one * size * 1.3f;
                    // The alpha peaks at 0.85 and is applied through the property block to the
                    // sigil renderer.
                    m.mpb.SetColor("_TintColor", new Color(1f, 1f, 1f, fade * 0.85f));
                    m.r.SetPropertyBlock(m.mpb);
                }
            }

            Mark Make()
            {
                // The quads are parented under the overlay object, so they persist with it.
                GameObject mark = Fx.Quad(transform, MarkMat, "ItachiDeceivedMark");
                GameObject glow = Fx.Quad(transform, MarkGlow, "ItachiDeceivedGlow");
                return new Mark
                {
                    sigil = mark.transform,
                    glow = glow.transform,
                    r = mark.GetComponent<Renderer>(),
                    gr = glow.GetComponent<Renderer>(),
                    mpb = new MaterialPropertyBlock()
                };
            }
        }
    }
}
