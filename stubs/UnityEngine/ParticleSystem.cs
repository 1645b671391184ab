// Stand-in for the engine's ParticleSystem: its state, the module structs that write through to it,
// curves, gradients, bursts and the play state. No particles are simulated; Emit counts them.
using System;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Mesh, ConeVolume, Circle, SingleSidedEdge, MeshRenderer, SkinnedMeshRenderer }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        // Main.
        internal bool m_PlayOnAwake = true, m_Loop = true, m_StartSize3D;
        internal int m_MaxParticles = 1000;
        internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        internal float m_SimulationSpeed = 1f, m_Duration = 5f, m_StartSizeY = 1f, m_StartSizeZ = 1f;
        internal MinMaxCurve m_StartDelay = 0f, m_StartLifetime = 5f, m_StartSize = 1f, m_StartSpeed = 5f;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        // Emission.
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f;
        internal float m_RateOverDistance;
        internal Burst[] m_Bursts = new Burst[0];
        // Shape.
        internal bool m_ShapeEnabled = true, m_AlignToDirection;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_Radius = 1f, m_RadiusThickness = 1f, m_Angle = 25f, m_Arc = 360f, m_Length = 5f, m_RandomDirection, m_SphericalDirection;
        internal Mesh m_Mesh;
        internal ParticleSystemMeshShapeType m_MeshShapeType;
        internal Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;
        internal MeshRenderer m_MeshRenderer;
        internal SkinnedMeshRenderer m_SkinnedMeshRenderer;
        // Size, force, velocity and colour over lifetime.
        internal bool m_SizeEnabled, m_ForceEnabled, m_VelocityEnabled, m_ColorEnabled;
        internal MinMaxCurve m_Size = 1f, m_ForceX = 0f, m_ForceY = 0f, m_ForceZ = 0f, m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f;
        internal ParticleSystemSimulationSpace m_VelocitySpace;
        internal MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public int particleCount { get; private set; }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public ForceOverLifetimeModule forceOverLifetime { get { return new ForceOverLifetimeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }

        internal override void OnAdded() { if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }

        ParticleSystem[] Targets(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }

        public void Play() { Play(true); }
        /// <summary>
        /// Only the flags change here. No particles appear over time, so particleCount stays where
        /// Emit, Clear and Stop leave it. Unity's Play keeps making particles from rateOverTime and
        /// bursts while the system runs.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem ps in Targets(withChildren)) ps.isPlaying = ps.isEmitting = true; }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                // With StopEmitting the count never falls here, because particles in this stub
                // have no lifetime. In Unity they die off once their lifetime ends.
                ps.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.particleCount = 0; ps.isPlaying = false; }
            }
        }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { foreach (ParticleSystem ps in Targets(withChildren)) ps.particleCount = 0; }
        /// <summary>
        /// Particles are added at once and capped by maxParticles: 990 plus 20 under the default
        /// 1000 gives 1000. Unlike in Unity, none of them ever moves or expires.
        /// </summary>
        public void Emit(int count) { particleCount = Math.Min(m_MaxParticles, particleCount + Math.Max(0, count)); }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }
            public bool playOnAwake { get { return p.m_PlayOnAwake; } set { p.m_PlayOnAwake = value; } }
            public bool loop { get { return p.m_Loop; } set { p.m_Loop = value; } }
            public int maxParticles { get { return p.m_MaxParticles; } set { p.m_MaxParticles = value; } }
            public MinMaxGradient startColor { get { return p.m_StartColor; } set { p.m_StartColor = value; } }
            public float simulationSpeed { get { return p.m_SimulationSpeed; } set { p.m_SimulationSpeed = value; } }
            public float duration { get { return p.m_Duration; } set { p.m_Duration = value; } }
            public bool startSize3D { get { return p.m_StartSize3D; } set { p.m_StartSize3D = value; } }
            public float startSizeMultiplier { get { return p.m_StartSize.constantMax; } set { p.m_StartSize.Scale(value); } }
            public float startSizeXMultiplier { get { return startSizeMultiplier; } set { startSizeMultiplier = value; } }
            public float startSizeYMultiplier { get { return p.m_StartSizeY; } set { p.m_StartSizeY = value; } }
            public float startSizeZMultiplier { get { return p.m_StartSizeZ; } set { p.m_StartSizeZ = value; } }
            public MinMaxCurve startDelay { get { return p.m_StartDelay; } set { p.m_StartDelay = value; } }
            public MinMaxCurve startLifetime { get { return p.m_StartLifetime; } set { p.m_StartLifetime = value; } }
            public MinMaxCurve startSize { get { return p.m_StartSize; } set { p.m_StartSize = value; } }
            public MinMaxCurve startSpeed { get { return p.m_StartSpeed; } set { p.m_StartSpeed = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return p.m_SimulationSpace; } set { p.m_SimulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return p.m_ScalingMode; } set { p.m_ScalingMode = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_EmissionEnabled; } set { p.m_EmissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return p.m_RateOverTime; } set { p.m_RateOverTime = value; } }
            public float rateOverTimeMultiplier { get { return p.m_RateOverTime.constantMax; } set { p.m_RateOverTime.Scale(value); } }
            public float rateOverDistanceMultiplier { get { return p.m_RateOverDistance; } set { p.m_RateOverDistance = value; } }
            public int burstCount { get { return p.m_Bursts.Length; } set { Array.Resize(ref p.m_Bursts, Math.Max(0, value)); } }
            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, p.m_Bursts.Length);
                Array.Copy(p.m_Bursts, bursts, n);
                return n;
            }
            public void SetBursts(Burst[] bursts) { p.m_Bursts = (Burst[])bursts.Clone(); }
            public Burst GetBurst(int index) { return p.m_Bursts[index]; }
            public void SetBurst(int index, Burst burst) { p.m_Bursts[index] = burst; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_ShapeEnabled; } set { p.m_ShapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return p.m_ShapeType; } set { p.m_ShapeType = value; } }
            public float radius { get { return p.m_Radius; } set { p.m_Radius = value; } }
            public float radiusThickness { get { return p.m_RadiusThickness; } set { p.m_RadiusThickness = value; } }
            public float angle { get { return p.m_Angle; } set { p.m_Angle = value; } }
            public float arc { get { return p.m_Arc; } set { p.m_Arc = value; } }
            public float length { get { return p.m_Length; } set { p.m_Length = value; } }
            public Mesh mesh { get { return p.m_Mesh; } set { p.m_Mesh = value; } }
            public ParticleSystemMeshShapeType meshShapeType { get { return p.m_MeshShapeType; } set { p.m_MeshShapeType = value; } }
            public Vector3 position { get { return p.m_ShapePosition; } set { p.m_ShapePosition = value; } }
            public Vector3 rotation { get { return p.m_ShapeRotation; } set { p.m_ShapeRotation = value; } }
            public Vector3 scale { get { return p.m_ShapeScale; } set { p.m_ShapeScale = value; } }
            public bool alignToDirection { get { return p.m_AlignToDirection; } set { p.m_AlignToDirection = value; } }
            public float randomDirectionAmount { get { return p.m_RandomDirection; } set { p.m_RandomDirection = value; } }
            public float sphericalDirectionAmount { get { return p.m_SphericalDirection; } set { p.m_SphericalDirection = value; } }
            public MeshRenderer meshRenderer { get { return p.m_MeshRenderer; } set { p.m_MeshRenderer = value; } }
            public SkinnedMeshRenderer skinnedMeshRenderer { get { return p.m_SkinnedMeshRenderer; } set { p.m_SkinnedMeshRenderer = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_SizeEnabled; } set { p.m_SizeEnabled = value; } }
            public MinMaxCurve size { get { return p.m_Size; } set { p.m_Size = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ForceOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_ForceEnabled; } set { p.m_ForceEnabled = value; } }
            public MinMaxCurve x { get { return p.m_ForceX; } set { p.m_ForceX = value; } }
            public MinMaxCurve y { get { return p.m_ForceY; } set { p.m_ForceY = value; } }
            public MinMaxCurve z { get { return p.m_ForceZ; } set { p.m_ForceZ = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_VelocityEnabled; } set { p.m_VelocityEnabled = value; } }
            public MinMaxCurve x { get { return p.m_VelocityX; } set { p.m_VelocityX = value; } }
            public MinMaxCurve y { get { return p.m_VelocityY; } set { p.m_VelocityY = value; } }
            public MinMaxCurve z { get { return p.m_VelocityZ; } set { p.m_VelocityZ = value; } }
            public ParticleSystemSimulationSpace space { get { return p.m_VelocitySpace; } set { p.m_VelocitySpace = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get { return p.m_ColorEnabled; } set { p.m_ColorEnabled = value; } }
            public MinMaxGradient color { get { return p.m_ColorOverLifetime; } set { p.m_ColorOverLifetime = value; } }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public float constant { get { return constantMax; } set { constantMin = constantMax = value; } }
            public AnimationCurve curve { get { return curveMax; } set { curveMax = value; } }

            // What a multiplier setter does: constants take the value, curves take it as their multiplier.
            internal void Scale(float value)
            {
                if (mode == ParticleSystemCurveMode.Constant) constant = value;
                else if (mode == ParticleSystemCurveMode.TwoConstants) { constantMin = constantMax > 0f ? constantMin * value / constantMax : value; constantMax = value; }
                else curveMultiplier = value;
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Gradient gradient { get { return gradientMax; } set { gradientMax = value; } }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval, probability;

            public Burst(float time, short count) : this(time, (MinMaxCurve)count, 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }
        }
    }
}
