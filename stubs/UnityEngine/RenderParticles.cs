// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer (engine not available here): modules are
// plain data written back to their system. Nothing is simulated and nothing is drawn.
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

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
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
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// Both constructors store nothing, so the color or gradient passed in is lost and
            /// every MinMaxGradient is the same empty value. In Unity the struct keeps the color or
            /// gradient with a matching mode.
            /// </summary>
            public MinMaxGradient(Color color) : this() { }
            public MinMaxGradient(Gradient gradient) : this() { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // Overrides for one Emit call.
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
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

        // Nothing reads a system's particles back, so playing, stopping and emitting change nothing here.
        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
        public void Emit(EmitParams emitParams, int count) { }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
    }
}
