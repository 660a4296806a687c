// Stand-in for Unity's ParticleSystem, its modules, MinMaxCurve, MinMaxGradient and EmitParams (with the
// ParticleSystem* enums), written from the game's callers: every setting is kept and reads back; nothing is
// simulated and no particle is alive.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Module settings are value fields of the system, so an instantiated copy gets its own.
        private MainData m_Main = new MainData();
        private EmissionData m_Emission = new EmissionData();
        private ShapeData m_Shape = new ShapeData();
        private ColorData m_Color = new ColorData();
        private SizeData m_Size = new SizeData();
        private NoiseData m_Noise = new NoiseData();
        private VelocityData m_Velocity = new VelocityData();
        private LimitData m_Limit = new LimitData();
        private RotationData m_Rotation = new RotationData();
        /// <summary>
        /// Starts false and only Play sets it, so a system is not playing until Play is called even
        /// with playOnAwake true, unlike Unity, which starts such a system when it is enabled.
        /// </summary>
        private bool m_Playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public bool isPlaying => m_Playing;
        /// <summary>
        /// Always 0, because Emit creates nothing and nothing is simulated; in Unity this counts
        /// the live particles.
        /// </summary>
        public int particleCount => 0;

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored: Unity also plays the child particle systems when it is true,
        /// while here only this system's flag changes.
        /// </summary>
        public void Play(bool withChildren) { m_Playing = true; }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// Both arguments are ignored; in Unity withChildren also stops the child systems and
        /// StopEmittingAndClear removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { m_Playing = false; }

        /// <summary>
        /// Empty body; Unity removes every live particle of the system, and of its children when
        /// withChildren is true.
        /// </summary>
        public void Clear(bool withChildren = true) { }

        /// <summary>
        /// Empty body: Unity emits count particles at once, while here particleCount stays 0
        /// afterwards.
        /// </summary>
        public void Emit(int count) { }
        /// <summary>
        /// Empty as well; in Unity the fields set on emitParams override the system's start
        /// settings for the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            private AnimationCurve m_CurveMin, m_CurveMax;

            public MinMaxCurve(float constant)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }
            public AnimationCurve curveMin { get => m_CurveMin; set => m_CurveMin = value; }
            public AnimationCurve curveMax { get => m_CurveMax; set => m_CurveMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_Mode;
            private Color m_ColorMin, m_ColorMax;
            private Gradient m_GradientMin, m_GradientMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // Module state lives in the system; the module structs are views on it, as Unity's are.
        private struct MainData
        {
            public MainData() { }
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        }

        private struct EmissionData { public EmissionData() { } public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        private struct ShapeData
        {
            public ShapeData() { }
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 scale = Vector3.one;
        }
        private struct ColorData { public ColorData() { } public bool enabled; public MinMaxGradient color = Color.white; }
        private struct SizeData { public SizeData() { } public bool enabled; public MinMaxCurve size = 1f; }
        private struct NoiseData { public NoiseData() { } public bool enabled; public float frequency = 0.5f; public MinMaxCurve strength = 1f; }
        private struct VelocityData
        {
            public VelocityData() { }
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }
        private struct LimitData { public LimitData() { } public bool enabled; public MinMaxCurve limit = 1f, drag = 0f; }
        private struct RotationData { public RotationData() { } public bool enabled; public MinMaxCurve z = 0.7853982f; }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float duration { get => s.m_Main.duration; set => s.m_Main.duration = value; }
            public bool loop { get => s.m_Main.loop; set => s.m_Main.loop = value; }
            public bool prewarm { get => s.m_Main.prewarm; set => s.m_Main.prewarm = value; }
            public bool playOnAwake { get => s.m_Main.playOnAwake; set => s.m_Main.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_Main.startLifetime; set => s.m_Main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_Main.startSpeed; set => s.m_Main.startSpeed = value; }
            public MinMaxCurve startSize { get => s.m_Main.startSize; set => s.m_Main.startSize = value; }
            public MinMaxCurve startRotation { get => s.m_Main.startRotation; set => s.m_Main.startRotation = value; }
            public bool startRotation3D { get => s.m_Main.startRotation3D; set => s.m_Main.startRotation3D = value; }
            public MinMaxGradient startColor { get => s.m_Main.startColor; set => s.m_Main.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_Main.gravityModifier; set => s.m_Main.gravityModifier = value; }
            public int maxParticles { get => s.m_Main.maxParticles; set => s.m_Main.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Main.simulationSpace; set => s.m_Main.simulationSpace = value; }
            public bool useUnscaledTime { get => s.m_Main.useUnscaledTime; set => s.m_Main.useUnscaledTime = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Emission.enabled; set => s.m_Emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_Emission.rateOverTime; set => s.m_Emission.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Shape.enabled; set => s.m_Shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_Shape.shapeType; set => s.m_Shape.shapeType = value; }
            public float angle { get => s.m_Shape.angle; set => s.m_Shape.angle = value; }
            public float radius { get => s.m_Shape.radius; set => s.m_Shape.radius = value; }
            public Vector3 scale { get => s.m_Shape.scale; set => s.m_Shape.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Color.enabled; set => s.m_Color.enabled = value; }
            public MinMaxGradient color { get => s.m_Color.color; set => s.m_Color.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Size.enabled; set => s.m_Size.enabled = value; }
            public MinMaxCurve size { get => s.m_Size.size; set => s.m_Size.size = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Noise.enabled; set => s.m_Noise.enabled = value; }
            public float frequency { get => s.m_Noise.frequency; set => s.m_Noise.frequency = value; }
            public MinMaxCurve strength { get => s.m_Noise.strength; set => s.m_Noise.strength = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Velocity.enabled; set => s.m_Velocity.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_Velocity.space; set => s.m_Velocity.space = value; }
            public MinMaxCurve x { get => s.m_Velocity.x; set => s.m_Velocity.x = value; }
            public MinMaxCurve y { get => s.m_Velocity.y; set => s.m_Velocity.y = value; }
            public MinMaxCurve z { get => s.m_Velocity.z; set => s.m_Velocity.z = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Limit.enabled; set => s.m_Limit.enabled = value; }
            public MinMaxCurve limit { get => s.m_Limit.limit; set => s.m_Limit.limit = value; }
            public MinMaxCurve drag { get => s.m_Limit.drag; set => s.m_Limit.drag = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_Rotation.enabled; set => s.m_Rotation.enabled = value; }
            public MinMaxCurve z { get => s.m_Rotation.z; set => s.m_Rotation.z = value; }
        }
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
        public Mesh mesh { get; set; }
    }
}
