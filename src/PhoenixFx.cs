/*
 * Builds flame visuals for a fire projectile: a ribbon, a trail, a head glow, rim glints, sparks
 * and impact bursts. Materials and particle pools are created on first use and cached in static
 * fields. The `!field` checks use Unity's destroyed-object test, so a destroyed material or pool
 * is rebuilt on the next call. Ensure creates the four shared pools that Trail, Glint, Sparks and
 * Impact emit into. Head and RimGlint each build their own pool. Values such as Inv, HeadInv and
 * SteelTint are read only when a material is first built, so changing them later has no effect on
 * cached materials.
 */
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace ItachiMod {
public static class PhoenixFx {
    static Material core, glow, ribbon, fire, ember, smoke, ring;
    static ParticleSystem trail, burst, sparks, smokePs;
    static Gradient ribbonGrad;

    public static float CoreSize = 0.12f, GlowSize = 0.7f;
    public static float RibbonTime = 0.11f, RibbonWidth = 0.28f;
    public static float TrailStep = 0.14f, TrailSize = 0.38f, TrailLife = 0.17f;
    public static float SpinDegPerSec = 1100f;
    public static float Inv = 1.2f, ImpactScale = 1f, EnemyScale = 1.35f;
    public static float ShakeAmp = 0.45f, ShakeTime = 0.14f;
    public static float HeadInv = 0.35f;
    public static float SteelEm = 0.4f, GlowAlpha = 0.22f;
    public static Color SteelTint = new Color(0.84f, 0.86f, 0.9f), SteelHeat = new Color(0.72f, 0.74f, 0.8f);
    public static int GlintsPerFrame = 5;
    public static float GlintSize = 0.085f, GlintToCam = 0.18f, GlintWhite = 0.3f;
    public static Color RimHot = new Color(1f, 0.5f, 0.14f, 1f);
    /// <summary>
    /// The tint is applied once, at creation. The numeric argument differs per material (3001
    /// ribbon, 3002 glow, 3003 core), so each material gets its own value.
    /// </summary>
    public static Material CoreMat { get { if (!core) { core = Fx.Soft3D(Fx.Additive(Fx.Soft), Inv, 3003, false); core.SetColor("_TintColor", new Color(1f, 0.96f, 0.82f, 1f)); } return core; } }
    public static Material GlowMat { get { if (!glow) { glow = Fx.Soft3D(Fx.Additive(Fx.Soft), Inv, 3002, false); glow.SetColor("_TintColor", new Color(1f, 0.38f, 0.07f, 0.5f)); } return glow; } }
    public static Material RibbonMat { get { if (!ribbon) { ribbon = Fx.Soft3D(new Material(ItachiFx.TrailMat), Inv, 3001, true); ribbon.SetColor("_TintColor", Color.white); } return ribbon; } }
    public static Gradient RibbonGrad { get {
        // Gradient is not a Unity object, so `??` caches it for the life of the process. Alpha
        // falls from 0.9 at the start to 0.55 at 0.45 and reaches 0 at the end.
        return ribbonGrad ?? (ribbonGrad = Fx.Grad(0f, new Color(1f, 0.82f, 0.45f, 0.9f), .45f, new Color(1f, 0.38f, 0.07f, 0.55f),
            1f, new Color(0.45f, 0.08f, 0.02f, 0f)));
    } }

    static Material Fire { get { if (!fire) fire = Fx.Soft3D(Fx.Additive(Fx.Soft), Inv, 3002, true); return fire; } }
    static Material Ember { get { if (!ember) ember = Fx.Soft3D(Fx.Additive(Fx.Soft), Inv, 3004, true); return ember; } }
    static Material Smoke { get { if (!smoke) smoke = Fx.Soft3D(Fx.AlphaTex(Fx.Cloud), .6f, 3000, true); return smoke; } }
    static Material Ring { get { if (!ring) { ring = Fx.Soft3D(Fx.Additive(Fx.Ring), Inv, 3004, false); ring.SetColor("_TintColor", new Color(1f, 0.7f, 0.35f, 0.8f)); } return ring; } }

    /// <summary>
    /// Must run before any emit into trail, burst, sparks or smokePs. Each pool is built only while
    /// its field tests false, so repeated calls are cheap.
    /// </summary>
    static void Ensure() {
        if (!trail) trail = Fx.Pool("ItachiPhoenixTrail", Fire, 900, -.05f, 2.0f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, .3f)), Fx.Grad(0f, new Color(1f, .7f, .35f, .4f),
            .22f, new Color(1f, .45f, .1f, .38f), .6f, new Color(.7f, .18f, .04f, .22f), 1f, new Color(.3f, .06f, .02f, 0f)));
        if (!burst) burst = Fx.Pool("ItachiPhoenixBurst", Fire, 400, -.15f, 5f, new AnimationCurve(new Keyframe(0f, .55f), new Keyframe(.25f, 1f), new Keyframe(1f, 1.6f)), Fx.Grad(0f, new Color(1f, .9f, .65f, .9f),
            .18f, new Color(1f, .62f, .2f, .8f), .5f, new Color(.95f, .35f, .07f, .6f), 1f, new Color(.35f, .07f, .02f, 0f)));
        if (!sparks) sparks = Fx.Pool("ItachiPhoenixSparks", Ember, 500, .9f, .6f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, .3f)), Fx.Grad(0f, new Color(1f, .95f, .7f, 1f),
            .5f, new Color(1f, .55f, .12f, .9f), 1f, new Color(1f, .3f, .05f, 0f)));
        if (!smokePs) smokePs = Fx.Pool("ItachiPhoenixSmoke", Smoke, 160, -.08f, 2.5f, new AnimationCurve(new Keyframe(0f, .6f), new Keyframe(1f, 1.8f)), Fx.Grad(0f, new Color(.35f, .2f, .12f, 0f),
            .12f, new Color(.2f, .15f, .12f, .45f), 1f, new Color(.12f, .11f, .1f, 0f)));
    }

    public static void Trail(Vector3 from, Vector3 to, Vector3 dir, float speed) {
        Ensure();
        Vector3 d = to - from; float m = d.magnitude;
        // Nothing is emitted for a degenerate step or one longer than 20 units, so a sudden large
        // jump leaves no smear.
        if (m < .0001f || m > 20f) return;
        // About one puff per TrailStep of distance, clamped to 1..12. For example, m = 1 gives
        // ceil(1 / 0.14) = 8 puffs, and m = 3 would give 22, which is capped at 12.
        int seg = Mathf.Clamp(Mathf.CeilToInt(m / TrailStep), 1, 12);
        for (int i = 0; i < seg; i++) {
            // (i + random) / seg places puff i at a random point inside the i-th slice of the
            // segment, so puffs spread evenly without a visible grid. Each is then jittered by up
            // to 0.07.
            Vector3 p = from + d * ((i + UnityEngine.Random.value) / seg) + UnityEngine.Random.insideUnitSphere * .07f;
            // Drift is 4% of the speed opposite to `dir`, plus random spread and a slight upward
            // lift. Size and life are TrailSize and TrailLife scaled by random factors.
            Fx.One(trail, p, -dir * speed * .04f + UnityEngine.Random.insideUnitSphere * .5f + Vector3.up * .4f,
                TrailSize * UnityEngine.Random.Range(.75f, 1.1f), TrailLife * UnityEngine.Random.Range(.8f, 1.2f), 90f);
        }
    }

    // Chain of sparks along the segment, emitted within one frame.
    public static void Glint(Vector3 from, Vector3 to) {
        Ensure();
        Vector3 d = to - from; float m = d.magnitude;
        if (m < .0001f || m > 20f) return;
        // One spark per 0.35 units, clamped to 1..6. For example, m = 1 gives ceil(2.86) = 3
        // sparks.
        int seg = Mathf.Clamp(Mathf.CeilToInt(m / .35f), 1, 6);
        for (int i = 0; i < seg; i++)
            Fx.One(sparks, from + d * ((i + UnityEngine.Random.value) / seg), UnityEngine.Random.insideUnitSphere * .3f,
                UnityEngine.Random.Range(.07f, .11f), UnityEngine.Random.Range(.12f, .2f), 0f);
    }

    public static void Sparks(Vector3 at, Vector3 back, int n) {
        Ensure();
        for (int i = 0; i < n; i++) {
            // The direction is `back` plus random spread, then normalised. If `back` is zero, the
            // spread alone picks the direction. An n of zero or less emits nothing.
            Vector3 v = (back + UnityEngine.Random.insideUnitSphere * .9f).normalized;
            Fx.One(sparks, at, v * UnityEngine.Random.Range(4f, 9f) + Vector3.up * 1.5f,
                UnityEngine.Random.Range(.06f, .11f), UnityEngine.Random.Range(.3f, .6f), 0f);
        }
    }

    static ParticleSystem head;
    static Material headM;
    static Material steelM;
    /// <summary>
    /// Only the first non-null `src` is copied. Later calls return that same copy whatever material
    /// they pass, and with no copy yet a null `src` is returned as is.
    /// </summary>
    public static Material SteelMat(Material src) {
        if (!steelM && src) {
            steelM = new Material(src);
            steelM.color = SteelTint;
            // HasProperty guards shader-specific properties, so a source shader without them is
            // left unchanged.
            if (steelM.HasProperty("_SpecularStrength")) steelM.SetFloat("_SpecularStrength", .9f);
            if (steelM.HasProperty("_EmColor")) { steelM.SetColor("_EmColor", SteelHeat); steelM.SetFloat("_EmPower", SteelEm); }
        }
        return steelM ? steelM : src;
    }
    /// <summary>
    /// Picks HeadInv or Inv from PhoenixVolley.AtHead only when the material is created. A later
    /// change to AtHead does not affect the cached material.
    /// </summary>
    static Material HeadM { get { if (!headM) headM = Fx.Soft3D(Fx.Additive(Fx.Soft), PhoenixVolley.AtHead ? HeadInv : Inv, 3003, true); return headM; } }

    public static void Head(Vector3 p, Vector3 d, float flicker) {
        Ensure();
        if (!head) head = Fx.Pool("ItachiPhoenixHead", HeadM, 400, 0f, 0f, AnimationCurve.Constant(0f, 1f, 1f),
            Fx.Grad(0f, Color.white, 1f, Color.white));
        // Lifetime tracks frame time so that one call per frame gives a steady glow. At 60 fps,
        // 0.0167 × 1.6 ≈ 0.027. At 10 fps, 0.16 is clamped down to 0.05.
        float lt = Mathf.Clamp(Time.deltaTime * 1.6f, .012f, .05f);
        // The first particle is the wide glow, set 0.12 behind the head along `d`. Its alpha is
        // GlowAlpha when AtHead is set and 0.32 otherwise.
        var emit = new ParticleSystem.EmitParams {
            position = p - d * .12f, velocity = Vector3.zero,
            startSize = GlowSize * flicker, startLifetime = lt,
            startColor = Fx.Enc(new Color(1f, .4f, .08f, PhoenixVolley.AtHead ? GlowAlpha : .32f))
        };
        head.Emit(emit, 1);
        // The same struct is reused, so velocity and lifetime carry over. Only position, size and
        // colour change for the small bright core 0.05 ahead.
        emit.position = p + d * .05f; emit.startSize = CoreSize * flicker;
        emit.startColor = Fx.Enc(new Color(1f, .93f, .75f, 1f));
        head.Emit(emit, 1);
    }

    static ParticleSystem glints;
    static Material glintM;
    public static void RimGlint(Vector3 c, Quaternion q, float r, Camera cam) {
        // Returning first means the glint pool is never built while glints are turned off.
        if (GlintsPerFrame <= 0) return;
        if (!glints) {
            glintM = Fx.Additive(Fx.Soft); glintM.renderQueue = 3006;
            glintM.SetColor("_TintColor", new Color(1f, .97f, .9f, 1f));
            glints = Fx.Pool("ItachiPhoenixGlint", glintM, 200, 0f, 0f, AnimationCurve.Constant(0f, 1f, 1f),
                Fx.Grad(0f, Color.white, 1f, Color.white));
        }
        float lt = Mathf.Clamp(Time.deltaTime * 1.6f, .012f, .05f);
        // Each glint is nudged GlintToCam toward the camera. With no camera there is no offset.
        var toCam = cam ? (cam.transform.position - c).normalized * GlintToCam : Vector3.zero;
        for (int i = 0; i < GlintsPerFrame; i++) {
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            // A random angle on a circle of radius r in the local XZ plane is rotated by q about
            // centre c, so glints sit on the rim of that ring.
            var p = c + q * new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r + toCam;
            var emit = new ParticleSystem.EmitParams {
                position = p, velocity = Vector3.zero, startSize = GlintSize * UnityEngine.Random.Range(.7f, 1.2f),
                startLifetime = lt,
                startColor = Fx.Enc(UnityEngine.Random.value < GlintWhite
                    ? new Color(1f, .97f, .88f, 1f) : RimHot)
            };
            glints.Emit(emit, 1);
        }
    }

    /// <summary>
    /// State shared across all Impact calls and used to throttle the heavy parts of the effect.
    /// </summary>
    static float lastBig; static Vector3 lastBigAt;
    public static void Impact(Vector3 at, Vector3 dir, bool onEnemy, bool first) {
        Ensure(); Impacts++;
        // With the defaults, an enemy hit scales everything by 1 × 1.35 = 1.35.
        float mul = ImpactScale * (onEnemy ? EnemyScale : 1f);
        // An impact counts as big if more than 0.12 s have passed since the last big one, or if it
        // is over 2 units away (squared distance above 4). Two hits 0.05 s and 1 unit apart make
        // the second small. At 3 units apart it is big again.
        bool big = Time.time - lastBig > .12f || (at - lastBigAt).sqrMagnitude > 4f;
        if (big) { lastBig = Time.time; lastBigAt = at; }
        if (big) {
            Fx.One(burst, at - dir * .1f, Vector3.zero, .55f * mul, .07f, 0f);
            ItachiFx.Quad(Ring, at - dir * .15f, .3f * mul, .2f, UnityEngine.Random.Range(0f, 360f), 4.2f, 0f, null, 1.4f);
        }
        // Enemy hits get 6 flame puffs and 12 sparks. Other hits get 4 and 7.
        int n = onEnemy ? 6 : 4;
        for (int i = 0; i < n; i++) {
            var v = (UnityEngine.Random.onUnitSphere * .6f + Vector3.up * .45f - dir * .7f).normalized;
            Fx.One(burst, at - dir * .2f + v * .1f, v * UnityEngine.Random.Range(2f, 4f) * mul,
                UnityEngine.Random.Range(.28f, .5f) * mul, UnityEngine.Random.Range(.2f, .32f), 120f);
        }
        int s = onEnemy ? 12 : 7;
        for (int i = 0; i < s; i++) {
            var v = (UnityEngine.Random.onUnitSphere + Vector3.up * .5f - dir * .6f).normalized;
            Fx.One(sparks, at - dir * .1f, v * UnityEngine.Random.Range(5f, 10f),
                UnityEngine.Random.Range(.04f, .08f), UnityEngine.Random.Range(.25f, .5f), 0f);
        }
        if (big) for (int i = 0; i < 2; i++) Fx.One(smokePs, at - dir * .3f + UnityEngine.Random.insideUnitSphere * .2f,
            Vector3.up * UnityEngine.Random.Range(.8f, 1.4f) + UnityEngine.Random.insideUnitSphere * .4f,
            UnityEngine.Random.Range(.6f, .9f) * mul, UnityEngine.Random.Range(.6f, .9f), 40f);
        // Only big impacts spawn a short-lived point light. Its fading is left to LightFade with a
        // 0.18 life.
        if (big) {
            var go = new GameObject("ItachiPhoenixHitLight") { transform = { position = at - dir * .4f } };
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.range = 5f * mul; l.intensity = onEnemy ? 3.5f : 2f;
            l.color = new Color(1f, .58f, .22f); l.shadows = LightShadows.None;
            go.AddComponent<LightFade>().life = .18f;
        }
        // Shake runs only for the first hit and only while ShakeAmp is positive.
        if (first && ShakeAmp > 0f) ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = ShakeAmp, frequency = 24f }, ShakeTime, 22f, true);
    }

    /// <summary>
    /// Incremented by every Impact call, big or small, and never reset in this class.
    /// </summary>
    public static int Impacts;
}
}
