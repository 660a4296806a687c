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
        private readonly MainData m_Main = new MainData();
        private readonly EmissionData m_Emission = new EmissionData();
        private readonly ShapeData m_Shape = new ShapeData();
        private readonly ColorData m_Color = new ColorData();
        private readonly SizeData m_Size = new SizeData();
        private readonly NoiseData m_Noise = new NoiseData();
        private readonly VelocityData m_Velocity = new VelocityData();
        private readonly LimitData m_Limit = new LimitData();
        private readonly RotationData m_Rotation = new RotationData();
        private bool m_Playing;

        public MainModule main => new MainModule(m_Main);
        public EmissionModule emission => new EmissionModule(m_Emission);
        public ShapeModule shape => new ShapeModule(m_Shape);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_Color);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_Size);
        public NoiseModule noise => new NoiseModule(m_Noise);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_Velocity);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(m_Limit);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(m_Rotation);

        public bool isPlaying => m_Playing;
        public int particleCount => 0;

        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Playing = true; }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { m_Playing = false; }

        public void Clear(bool withChildren = true) { }

        public void Emit(int count) { }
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
        private sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        }

        private sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        private sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 scale = Vector3.one;
        }
        private sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        private sealed class SizeData { public bool enabled; public MinMaxCurve size = 1f; }
        private sealed class NoiseData { public bool enabled; public float frequency = 0.5f; public MinMaxCurve strength = 1f; }
        private sealed class VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }
        private sealed class LimitData { public bool enabled; public MinMaxCurve limit = 1f, drag = 0f; }
        private sealed class RotationData { public bool enabled; public MinMaxCurve z = 0.7853982f; }

        public struct MainModule
        {
            private readonly MainData d;
            internal MainModule(object data) { d = (MainData)data; }
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public bool startRotation3D { get => d.startRotation3D; set => d.startRotation3D = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionData d;
            internal EmissionModule(object data) { d = (EmissionData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ShapeData d;
            internal ShapeModule(object data) { d = (ShapeData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ColorData d;
            internal ColorOverLifetimeModule(object data) { d = (ColorData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly SizeData d;
            internal SizeOverLifetimeModule(object data) { d = (SizeData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }

        public struct NoiseModule
        {
            private readonly NoiseData d;
            internal NoiseModule(object data) { d = (NoiseData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly VelocityData d;
            internal VelocityOverLifetimeModule(object data) { d = (VelocityData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly LimitData d;
            internal LimitVelocityOverLifetimeModule(object data) { d = (LimitData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
            public MinMaxCurve drag { get => d.drag; set => d.drag = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly RotationData d;
            internal RotationOverLifetimeModule(object data) { d = (RotationData)data; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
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
