// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer (engine not available here): modules are
// plain data written back to their system; the system counts what it emits and lets particles expire by
// Time.time. Nothing is simulated in space and nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color, Gradient }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // What the modules' "...Multiplier" properties read and write: the (max) constant or the curve multiplier.
            internal MinMaxCurve WithScale(float v) { var c = this; if (mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants) c.constantMax = v; else c.curveMultiplier = v; return c; }
            internal float Scale => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;

            public float Evaluate(float time, float lerpFactor = 1f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curve == null ? 0f : curve.Evaluate(time) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient ? (gradient == null ? Color.white : gradient.Evaluate(time)) : color;
        }

        // Overrides for one Emit call; only the values set replace the system's start values.
        public struct EmitParams
        {
            internal Vector3? m_Position, m_Velocity, m_Size3D;
            internal float? m_Size, m_Lifetime, m_Rotation, m_AngularVelocity;
            internal Color32? m_Color;
            public Vector3 position { get => m_Position ?? Vector3.zero; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity ?? Vector3.zero; set => m_Velocity = value; }
            public float startSize { get => m_Size ?? 0f; set => m_Size = value; }
            public Vector3 startSize3D { get => m_Size3D ?? Vector3.zero; set => m_Size3D = value; }
            public float startLifetime { get => m_Lifetime ?? 0f; set => m_Lifetime = value; }
            public Color32 startColor { get => m_Color ?? new Color32(0, 0, 0, 0); set => m_Color = value; }
            public float rotation { get => m_Rotation ?? 0f; set => m_Rotation = value; }
            public float angularVelocity { get => m_AngularVelocity ?? 0f; set => m_AngularVelocity = value; }
        }

        // Shared plumbing for the module structs: each property is stored in the system under "module.property".
        internal struct Slot
        {
            readonly ParticleSystem s; readonly string m;
            internal Slot(ParticleSystem s, string m) { this.s = s; this.m = m; }
            internal T G<T>(T def = default, [CallerMemberName] string n = null) => s.values.TryGetValue(m + n, out var v) ? (T)v : def;
            internal void S<T>(T v, [CallerMemberName] string n = null) { s.Own(); s.values[m + n] = v; }
        }

        public struct MainModule
        {
            Slot d; internal MainModule(ParticleSystem s) { d = new Slot(s, "main."); }
            public float duration { get => d.G(5f); set => d.S(value); }
            public bool loop { get => d.G(true); set => d.S(value); }
            public bool playOnAwake { get => d.G(true); set => d.S(value); }
            public int maxParticles { get => d.G(1000); set => d.S(value); }
            public MinMaxCurve startLifetime { get => d.G<MinMaxCurve>(5f); set => d.S(value); }
            public MinMaxCurve startSpeed { get => d.G<MinMaxCurve>(5f); set => d.S(value); }
            public MinMaxCurve startSize { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public bool startSize3D { get => d.G(false); set => d.S(value); }
            public MinMaxCurve startSizeX { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve startSizeY { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve startSizeZ { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public float startSizeXMultiplier { get => startSizeX.Scale; set => startSizeX = startSizeX.WithScale(value); }
            public float startSizeYMultiplier { get => startSizeY.Scale; set => startSizeY = startSizeY.WithScale(value); }
            public MinMaxCurve startRotation { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public MinMaxGradient startColor { get => d.G<MinMaxGradient>(Color.white); set => d.S(value); }
            public MinMaxCurve gravityModifier { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.G(ParticleSystemSimulationSpace.Local); set => d.S(value); }
        }

        public struct EmissionModule
        {
            Slot d; internal EmissionModule(ParticleSystem s) { d = new Slot(s, "emission."); }
            public bool enabled { get => d.G(true); set => d.S(value); }
            public MinMaxCurve rateOverTime { get => d.G<MinMaxCurve>(10f); set => d.S(value); }
        }

        public struct ShapeModule
        {
            Slot d; internal ShapeModule(ParticleSystem s) { d = new Slot(s, "shape."); }
            public bool enabled { get => d.G(true); set => d.S(value); }
            public ParticleSystemShapeType shapeType { get => d.G(ParticleSystemShapeType.Cone); set => d.S(value); }
            public float radius { get => d.G(1f); set => d.S(value); }
            public float angle { get => d.G(25f); set => d.S(value); }
            public Vector3 position { get => d.G(Vector3.zero); set => d.S(value); }
            public Vector3 rotation { get => d.G(Vector3.zero); set => d.S(value); }
            public Vector3 scale { get => d.G(Vector3.one); set => d.S(value); }
        }

        public struct ColorOverLifetimeModule
        {
            Slot d; internal ColorOverLifetimeModule(ParticleSystem s) { d = new Slot(s, "colorOverLifetime."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxGradient color { get => d.G<MinMaxGradient>(Color.white); set => d.S(value); }
        }

        public struct SizeOverLifetimeModule
        {
            Slot d; internal SizeOverLifetimeModule(ParticleSystem s) { d = new Slot(s, "sizeOverLifetime."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public bool separateAxes { get => d.G(false); set => d.S(value); }
            public MinMaxCurve size { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve x { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve y { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public MinMaxCurve z { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            Slot d; internal VelocityOverLifetimeModule(ParticleSystem s) { d = new Slot(s, "velocityOverLifetime."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public ParticleSystemSimulationSpace space { get => d.G(ParticleSystemSimulationSpace.Local); set => d.S(value); }
            public MinMaxCurve x { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public MinMaxCurve y { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public MinMaxCurve z { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public float yMultiplier { get => y.Scale; set => y = y.WithScale(value); }
        }

        public struct RotationOverLifetimeModule
        {
            Slot d; internal RotationOverLifetimeModule(ParticleSystem s) { d = new Slot(s, "rotationOverLifetime."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxCurve z { get => d.G<MinMaxCurve>(0.7853982f); set => d.S(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            Slot d; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { d = new Slot(s, "limitVelocityOverLifetime."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxCurve limit { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public float dampen { get => d.G(0f); set => d.S(value); }
            public MinMaxCurve drag { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public bool multiplyDragByParticleSize { get => d.G(true); set => d.S(value); }
            public bool multiplyDragByParticleVelocity { get => d.G(false); set => d.S(value); }
        }

        public struct NoiseModule
        {
            Slot d; internal NoiseModule(ParticleSystem s) { d = new Slot(s, "noise."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public MinMaxCurve strength { get => d.G<MinMaxCurve>(1f); set => d.S(value); }
            public float strengthMultiplier { get => strength.Scale; set => strength = strength.WithScale(value); }
            public float frequency { get => d.G(0.5f); set => d.S(value); }
            public MinMaxCurve scrollSpeed { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public bool damping { get => d.G(true); set => d.S(value); }
        }

        public struct TextureSheetAnimationModule
        {
            Slot d; internal TextureSheetAnimationModule(ParticleSystem s) { d = new Slot(s, "textureSheetAnimation."); }
            public bool enabled { get => d.G(false); set => d.S(value); }
            public int numTilesX { get => d.G(1); set => d.S(value); }
            public int numTilesY { get => d.G(1); set => d.S(value); }
            public ParticleSystemAnimationType animation { get => d.G(ParticleSystemAnimationType.WholeSheet); set => d.S(value); }
            public ParticleSystemAnimationRowMode rowMode { get => d.G(ParticleSystemAnimationRowMode.Custom); set => d.S(value); }
            public MinMaxCurve frameOverTime { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public MinMaxCurve startFrame { get => d.G<MinMaxCurve>(0f); set => d.S(value); }
            public int cycleCount { get => d.G(1); set => d.S(value); }
        }

        internal Dictionary<string, object> values = new Dictionary<string, object>();
        List<float> deaths = new List<float>();     // Time.time at which each live particle expires
        bool playing = true, emitting = true;       // playOnAwake: a new system starts playing
        float playTime, lastSync = Time.time, owed;
        readonly System.Random rng = new System.Random();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        int m_OwnerId;
        // An instantiated copy shares the original's settings until its first write (clones get a new id).
        void Own() { if (m_OwnerId != GetInstanceID()) { values = new Dictionary<string, object>(values); m_OwnerId = GetInstanceID(); } }

        void Awake()
        {
            lastSync = Time.time;
            if (!main.playOnAwake) playing = emitting = false;
        }

        // Catches up with the clock: continuous emission at rateOverTime while emitting, expiry of old particles.
        void Sync()
        {
            float now = Time.time, dt = now - lastSync;
            lastSync = now;
            if (dt > 0f && playing && emitting)
            {
                var m = main;
                float left = m.loop ? dt : Mathf.Max(0f, Mathf.Min(dt, m.duration - playTime));
                var em = emission;
                if (em.enabled && left > 0f)
                {
                    owed += em.rateOverTime.Evaluate(playTime / Mathf.Max(1e-4f, m.duration), (float)rng.NextDouble()) * left;
                    int n = (int)owed; owed -= n;
                    for (int i = 0; i < n; i++) Add(now - left * (1f - (i + 1f) / n), null);
                }
                playTime += dt;
                if (m.loop) playTime %= Mathf.Max(1e-4f, m.duration);
                else if (playTime >= m.duration) emitting = false;
            }
            deaths.RemoveAll(t => t <= now);
            if (playing && !emitting && deaths.Count == 0) playing = false;
        }

        void Add(float born, float? lifetime)
        {
            if (deaths.Count >= main.maxParticles) return;
            float life = lifetime ?? main.startLifetime.Evaluate(0f, (float)rng.NextDouble());
            deaths.Add(born + life);
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public bool isPlaying { get { Sync(); return playing; } }
        public int particleCount { get { Sync(); return deaths.Count; } }
        public float time { get { Sync(); return playTime; } set { Sync(); playTime = value; } }

        public void Play(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren))
            {
                p.Sync();
                if (!p.playing || !p.emitting) p.playTime = 0f;
                p.playing = p.emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Systems(withChildren))
            {
                p.Sync();
                p.emitting = false; p.owed = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.deaths.Clear();
                p.playing = p.deaths.Count > 0;
                p.playTime = 0f;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var p in Systems(withChildren)) { p.Sync(); p.deaths.Clear(); }
        }

        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count; i++) Add(Time.time, null);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            for (int i = 0; i < count; i++) Add(Time.time, emitParams.m_Lifetime);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public Mesh mesh { get; set; }
    }
}
