// Stand-in for the Unity engine's particle system: the modules keep what the plug-in sets and hand
// it back; no particle is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    // Adding a particle system brings its renderer along, as in the engine.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // Each module's settings live in the system's own fields (values, so a cloned system
        // gets its own copy); the module structs are handles onto them.
        internal bool m_loop = true;
        internal bool m_playOnAwake = true;
        internal float m_duration = 5f;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemStopAction m_stopAction = ParticleSystemStopAction.None;
        internal MinMaxCurve m_startLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSpeed = new MinMaxCurve(5f);
        internal MinMaxCurve m_startSize = new MinMaxCurve(1f);
        internal MinMaxCurve m_startRotation = new MinMaxCurve(0f);
        internal MinMaxCurve m_gravityModifier = new MinMaxCurve(0f);
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal int m_maxParticles = 1000;

        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);
        internal MinMaxCurve m_rateOverDistance = new MinMaxCurve(0f);
        internal Burst[] m_bursts = new Burst[0];

        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_shapeAngle = 25f;
        internal float m_shapeRadius = 1f;
        internal float m_shapeRadiusThickness = 1f;
        internal Vector3 m_shapePosition;
        internal Vector3 m_shapeRotation;
        internal float m_shapeRandomPosition;

        internal bool m_colorOverLifetimeEnabled;
        internal MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white);

        internal bool m_colorBySpeedEnabled;
        internal MinMaxGradient m_colorBySpeed = new MinMaxGradient(Color.white);

        internal bool m_rotationOverLifetimeEnabled;
        internal MinMaxCurve m_rotationZ = new MinMaxCurve(Mathf.PI / 4f);

        internal bool m_sizeOverLifetimeEnabled;
        internal MinMaxCurve m_sizeOverLifetime = new MinMaxCurve(1f);

        internal bool m_velocityEnabled;
        internal ParticleSystemSimulationSpace m_velocitySpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_velocityX = new MinMaxCurve(0f);
        internal MinMaxCurve m_velocityY = new MinMaxCurve(0f);
        internal MinMaxCurve m_velocityZ = new MinMaxCurve(0f);
        internal MinMaxCurve m_orbitalY = new MinMaxCurve(0f);
        internal MinMaxCurve m_radial = new MinMaxCurve(0f);

        internal bool m_limitEnabled;
        internal MinMaxCurve m_limit = new MinMaxCurve(1f);
        internal float m_dampen = 1f;
        internal MinMaxCurve m_drag = new MinMaxCurve(0f);
        internal bool m_dragBySize = true;
        internal bool m_dragByVelocity = true;

        internal bool m_inheritEnabled;
        internal ParticleSystemInheritVelocityMode m_inheritMode = ParticleSystemInheritVelocityMode.Initial;
        internal MinMaxCurve m_inheritCurve = new MinMaxCurve(0f);

        internal bool m_sheetEnabled;
        internal int m_tilesX = 1;
        internal int m_tilesY = 1;
        internal ParticleSystemAnimationType m_sheetAnimation = ParticleSystemAnimationType.WholeSheet;
        internal MinMaxCurve m_frameOverTime = new MinMaxCurve(1f);
        internal MinMaxCurve m_startFrame = new MinMaxCurve(0f);
        internal int m_cycleCount = 1;

        internal bool m_noiseEnabled;
        internal MinMaxCurve m_noiseStrength = new MinMaxCurve(1f);
        internal float m_noiseFrequency = 0.5f;
        internal MinMaxCurve m_noiseScroll = new MinMaxCurve(0f);
        internal bool m_noiseDamping = true;
        internal ParticleSystemNoiseQuality m_noiseQuality = ParticleSystemNoiseQuality.High;

        internal bool m_trailsEnabled;
        internal MinMaxGradient m_trailColor = new MinMaxGradient(Color.white);

        // Playback: no particles are simulated, so the count only changes by Clear.
        internal bool m_playing;
        internal float m_playStart;
        internal int m_particleCount;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);

        // A system that does not loop stops on its own once its duration and the longest
        // particle life have passed.
        public bool isPlaying
        {
            get
            {
                if (!m_playing) return false;
                // Unity ends playback of a system that does not loop once its last particle has
                // died. This stub estimates that end from the clock alone, using the constant
                // maximum of the start lifetime. It clears the flag only when this property is
                // read.
                if (!m_loop && Time.time > m_playStart + m_duration + m_startLifetime.constantMax) m_playing = false;
                return m_playing;
            }
        }

        public int particleCount => m_particleCount;

        // Should the engine not have brought the renderer along, it is added on waking.
        void Awake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = true;
                ps.m_playStart = Time.time;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particleCount = 0;
            }
        }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_particleCount = 0;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren)
            {
                yield return this;
                yield break;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        public partial struct MinMaxCurve
        {
            float m_max;

            public MinMaxCurve(float constant)
            {
                m_max = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                // This stub drops the minimum: constant and constantMax both give max, and no
                // lower bound is kept. Unity stores constantMin as well and puts the curve in its
                // two-constants mode.
                m_max = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                // The curve is ignored and the multiplier is stored as the constant, so new
                // MinMaxCurve(2f, curve).constant gives 2. Unity keeps the curve and its
                // curveMultiplier and puts the value in curve mode.
                m_max = multiplier;
            }

            // In constant mode the single constant is the maximum, as in the engine.
            public float constant { get => m_max; set => m_max = value; }
            public float constantMax { get => m_max; set => m_max = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            ParticleSystemGradientMode m_mode;
            Color m_colorMin, m_colorMax;
            Gradient m_gradientMin, m_gradientMax;

            public MinMaxGradient(Color color)
            {
                m_mode = ParticleSystemGradientMode.Color;
                m_colorMin = default(Color);
                m_colorMax = color;
                m_gradientMin = m_gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_mode = ParticleSystemGradientMode.TwoColors;
                m_colorMin = min;
                m_colorMax = max;
                m_gradientMin = m_gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_mode = ParticleSystemGradientMode.Gradient;
                m_colorMin = m_colorMax = default(Color);
                m_gradientMin = null;
                m_gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                m_mode = ParticleSystemGradientMode.TwoGradients;
                m_colorMin = m_colorMax = default(Color);
                m_gradientMin = min;
                m_gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get => m_mode; set => m_mode = value; }
            // The single colour and gradient are the maximum ones, as in the engine.
            public Color color { get => m_colorMax; set => m_colorMax = value; }
            public Color colorMin { get => m_colorMin; set => m_colorMin = value; }
            public Color colorMax { get => m_colorMax; set => m_colorMax = value; }
            public Gradient gradient { get => m_gradientMax; set => m_gradientMax = value; }
            public Gradient gradientMin { get => m_gradientMin; set => m_gradientMin = value; }
            public Gradient gradientMax { get => m_gradientMax; set => m_gradientMax = value; }
        }

        public partial struct Burst
        {
            MinMaxCurve m_count;

            public Burst(float time, short count)
            {
                // The time argument is dropped, so a burst here keeps only its count. Unity's
                // Burst stores its time as well.
                m_count = new MinMaxCurve(count);
            }

            public MinMaxCurve count { get => m_count; set => m_count = value; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }

            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => m_ps.m_scalingMode; set => m_ps.m_scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => m_ps.m_stopAction; set => m_ps.m_stopAction = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxCurve startRotation { get => m_ps.m_startRotation; set => m_ps.m_startRotation = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_gravityModifier; set => m_ps.m_gravityModifier = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => m_ps.m_rateOverDistance; set => m_ps.m_rateOverDistance = value; }

            public void SetBursts(Burst[] bursts)
            {
                m_ps.m_bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_shapeEnabled; set => m_ps.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
            public float angle { get => m_ps.m_shapeAngle; set => m_ps.m_shapeAngle = value; }
            public float radius { get => m_ps.m_shapeRadius; set => m_ps.m_shapeRadius = value; }
            public float radiusThickness { get => m_ps.m_shapeRadiusThickness; set => m_ps.m_shapeRadiusThickness = value; }
            public Vector3 position { get => m_ps.m_shapePosition; set => m_ps.m_shapePosition = value; }
            public Vector3 rotation { get => m_ps.m_shapeRotation; set => m_ps.m_shapeRotation = value; }
            public float randomPositionAmount { get => m_ps.m_shapeRandomPosition; set => m_ps.m_shapeRandomPosition = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_colorOverLifetimeEnabled; set => m_ps.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colorOverLifetime; set => m_ps.m_colorOverLifetime = value; }
        }

        public partial struct ColorBySpeedModule
        {
            readonly ParticleSystem m_ps;
            internal ColorBySpeedModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_colorBySpeedEnabled; set => m_ps.m_colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colorBySpeed; set => m_ps.m_colorBySpeed = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_rotationOverLifetimeEnabled; set => m_ps.m_rotationOverLifetimeEnabled = value; }
            public MinMaxCurve z { get => m_ps.m_rotationZ; set => m_ps.m_rotationZ = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_sizeOverLifetimeEnabled; set => m_ps.m_sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => m_ps.m_sizeOverLifetime; set => m_ps.m_sizeOverLifetime = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_velocityEnabled; set => m_ps.m_velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => m_ps.m_velocitySpace; set => m_ps.m_velocitySpace = value; }
            public MinMaxCurve x { get => m_ps.m_velocityX; set => m_ps.m_velocityX = value; }
            public MinMaxCurve y { get => m_ps.m_velocityY; set => m_ps.m_velocityY = value; }
            public MinMaxCurve z { get => m_ps.m_velocityZ; set => m_ps.m_velocityZ = value; }
            public MinMaxCurve orbitalY { get => m_ps.m_orbitalY; set => m_ps.m_orbitalY = value; }
            public MinMaxCurve radial { get => m_ps.m_radial; set => m_ps.m_radial = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_limitEnabled; set => m_ps.m_limitEnabled = value; }
            public MinMaxCurve limit { get => m_ps.m_limit; set => m_ps.m_limit = value; }
            public float dampen { get => m_ps.m_dampen; set => m_ps.m_dampen = value; }
            public MinMaxCurve drag { get => m_ps.m_drag; set => m_ps.m_drag = value; }
            public bool multiplyDragByParticleSize { get => m_ps.m_dragBySize; set => m_ps.m_dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => m_ps.m_dragByVelocity; set => m_ps.m_dragByVelocity = value; }
        }

        public partial struct InheritVelocityModule
        {
            readonly ParticleSystem m_ps;
            internal InheritVelocityModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_inheritEnabled; set => m_ps.m_inheritEnabled = value; }
            public ParticleSystemInheritVelocityMode mode { get => m_ps.m_inheritMode; set => m_ps.m_inheritMode = value; }
            public MinMaxCurve curve { get => m_ps.m_inheritCurve; set => m_ps.m_inheritCurve = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem m_ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_sheetEnabled; set => m_ps.m_sheetEnabled = value; }
            public int numTilesX { get => m_ps.m_tilesX; set => m_ps.m_tilesX = value; }
            public int numTilesY { get => m_ps.m_tilesY; set => m_ps.m_tilesY = value; }
            public ParticleSystemAnimationType animation { get => m_ps.m_sheetAnimation; set => m_ps.m_sheetAnimation = value; }
            public MinMaxCurve frameOverTime { get => m_ps.m_frameOverTime; set => m_ps.m_frameOverTime = value; }
            public MinMaxCurve startFrame { get => m_ps.m_startFrame; set => m_ps.m_startFrame = value; }
            public int cycleCount { get => m_ps.m_cycleCount; set => m_ps.m_cycleCount = value; }
        }

        public partial struct NoiseModule
        {
            readonly ParticleSystem m_ps;
            internal NoiseModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_noiseEnabled; set => m_ps.m_noiseEnabled = value; }
            public MinMaxCurve strength { get => m_ps.m_noiseStrength; set => m_ps.m_noiseStrength = value; }
            public float frequency { get => m_ps.m_noiseFrequency; set => m_ps.m_noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => m_ps.m_noiseScroll; set => m_ps.m_noiseScroll = value; }
            public bool damping { get => m_ps.m_noiseDamping; set => m_ps.m_noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => m_ps.m_noiseQuality; set => m_ps.m_noiseQuality = value; }
        }

        public partial struct TrailModule
        {
            readonly ParticleSystem m_ps;
            internal TrailModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_trailsEnabled; set => m_ps.m_trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => m_ps.m_trailColor; set => m_ps.m_trailColor = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderMode m_renderMode = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
    }
}
