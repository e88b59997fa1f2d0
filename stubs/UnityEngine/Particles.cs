// Stand-in for the Unity engine's particle systems (UnityEngine.ParticleSystemModule): nothing is simulated; each
// module keeps what was set on its system, and Play/Stop/Emit keep the playing state and a particle count.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each module property returns a fresh struct that points at the one Store which Module finds
    /// by name, or creates on first use. Values set through any copy of a module are therefore read
    /// back by every later copy, and values never set come back as the fixed defaults written in
    /// the getters. Play, Stop and Clear act on this system alone, or on it and every
    /// ParticleSystem below it, inactive ones included, and change only the emitting flag and the
    /// count. Emit raises the count of this system only, up to main.maxParticles.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        /// <summary>What a module keeps: its values by name, shared by every copy of the module struct. Kept in
        /// lists (not dictionaries) so that Instantiate copies them with the system instead of sharing them.</summary>
        [Serializable]
        internal sealed partial class Store
        {
            private readonly List<string> m_keys = new List<string>();
            private readonly List<object> m_values = new List<object>();
            public T Get<T>(string key, T fallback) { int i = m_keys.IndexOf(key); return i >= 0 ? (T)m_values[i] : fallback; }
            public void Set(string key, object value) { int i = m_keys.IndexOf(key); if (i >= 0) m_values[i] = value; else { m_keys.Add(key); m_values.Add(value); } }
        }
        private readonly List<string> m_moduleNames = new List<string>();
        private readonly List<Store> m_moduleStores = new List<Store>();
        private Store Module(string name)
        {
            int i = m_moduleNames.IndexOf(name);
            if (i >= 0) return m_moduleStores[i];
            var s = new Store(); m_moduleNames.Add(name); m_moduleStores.Add(s); return s;
        }
        private bool m_emitting;
        private int m_count;

        public MainModule main => new MainModule { s = Module("main") };
        public EmissionModule emission => new EmissionModule { s = Module("emission") };
        public ShapeModule shape => new ShapeModule { s = Module("shape") };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = Module("velocityOverLifetime") };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = Module("limitVelocityOverLifetime") };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = Module("colorOverLifetime") };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = Module("sizeOverLifetime") };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = Module("rotationOverLifetime") };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = Module("textureSheetAnimation") };
        public NoiseModule noise => new NoiseModule { s = Module("noise") };
        public CollisionModule collision => new CollisionModule { s = Module("collision") };
        public TrailModule trails => new TrailModule { s = Module("trails") };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { s = Module("colorBySpeed") };

        public bool isEmitting => m_emitting;
        public int particleCount => m_count;

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_emitting = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// Unity lets particles stopped with StopEmitting die out over their lifetime; in this stub
        /// nothing ages, so particleCount keeps its value until Clear, a later Emit, or a Stop with
        /// StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Systems(withChildren)) { p.m_emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_count = 0; }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_count = 0; }
        /// <summary>
        /// The emitParams argument is ignored here, unlike Unity, which applies its position,
        /// velocity, size, colour and other overrides to the new particles. Only the count matters:
        /// with maxParticles at 1000 and 990 particles alive, Emit(p, 25) leaves 1000, and a
        /// negative count adds nothing. The cap is read from main on every call, so lowering
        /// maxParticles later does not shrink a count already reached.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => m_count = Math.Min(m_count + Math.Max(0, count), main.maxParticles);

        public partial struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_mode;
            private float m_multiplier;
            private AnimationCurve m_curveMin, m_curveMax;
            private float m_constantMin;
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) : this() { m_mode = ParticleSystemCurveMode.Constant; m_constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_mode = ParticleSystemCurveMode.TwoConstants; m_constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_mode = ParticleSystemCurveMode.Curve; m_multiplier = multiplier; m_curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct Burst
        {
            private float m_time;
            private MinMaxCurve m_count;
            public Burst(float time, short count) { m_time = time; m_count = count; }
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public bool applyShapeToPosition { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
        }

        public partial struct MainModule
        {
            internal Store s;
            public float duration { get => s.Get("duration", 5f); set => s.Set("duration", value); }
            public bool loop { get => s.Get("loop", true); set => s.Set("loop", value); }
            public bool playOnAwake { get => s.Get("playOnAwake", true); set => s.Set("playOnAwake", value); }
            public int maxParticles { get => s.Get("maxParticles", 1000); set => s.Set("maxParticles", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Set("simulationSpace", value); }
            public MinMaxCurve startLifetime { get => s.Get("startLifetime", new MinMaxCurve(5f)); set => s.Set("startLifetime", value); }
            public MinMaxCurve startSpeed { get => s.Get("startSpeed", new MinMaxCurve(5f)); set => s.Set("startSpeed", value); }
            public MinMaxCurve startSize { get => s.Get("startSize", new MinMaxCurve(1f)); set => s.Set("startSize", value); }
            public bool startSize3D { get => s.Get("startSize3D", false); set => s.Set("startSize3D", value); }
            public MinMaxCurve startSizeX { get => s.Get("startSizeX", new MinMaxCurve(1f)); set => s.Set("startSizeX", value); }
            public MinMaxCurve startSizeY { get => s.Get("startSizeY", new MinMaxCurve(1f)); set => s.Set("startSizeY", value); }
            public MinMaxCurve startSizeZ { get => s.Get("startSizeZ", new MinMaxCurve(1f)); set => s.Set("startSizeZ", value); }
            public bool startRotation3D { get => s.Get("startRotation3D", false); set => s.Set("startRotation3D", value); }
            public MinMaxCurve startRotationX { get => s.Get("startRotationX", new MinMaxCurve(0f)); set => s.Set("startRotationX", value); }
            public MinMaxCurve startRotationY { get => s.Get("startRotationY", new MinMaxCurve(0f)); set => s.Set("startRotationY", value); }
            public float startSizeMultiplier { get => s.Get("startSizeMultiplier", 1f); set => s.Set("startSizeMultiplier", value); }
            public float simulationSpeed { get => s.Get("simulationSpeed", 1f); set => s.Set("simulationSpeed", value); }
            public MinMaxCurve startRotation { get => s.Get("startRotation", new MinMaxCurve(0f)); set => s.Set("startRotation", value); }
            public MinMaxGradient startColor { get => s.Get("startColor", new MinMaxGradient(Color.white)); set => s.Set("startColor", value); }
            public MinMaxCurve gravityModifier { get => s.Get("gravityModifier", new MinMaxCurve(0f)); set => s.Set("gravityModifier", value); }
        }

        public partial struct EmissionModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", true); set => s.Set("enabled", value); }
            public MinMaxCurve rateOverTime { get => s.Get("rateOverTime", new MinMaxCurve(10f)); set => s.Set("rateOverTime", value); }
            public MinMaxCurve rateOverDistance { get => s.Get("rateOverDistance", new MinMaxCurve(0f)); set => s.Set("rateOverDistance", value); }
            public void SetBursts(Burst[] bursts) => s.Set("bursts", (Burst[])bursts.Clone());
        }

        public partial struct ShapeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", true); set => s.Set("enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shapeType", ParticleSystemShapeType.Cone); set => s.Set("shapeType", value); }
            public float radius { get => s.Get("radius", 1f); set => s.Set("radius", value); }
            public float radiusThickness { get => s.Get("radiusThickness", 1f); set => s.Set("radiusThickness", value); }
            public float length { get => s.Get("length", 5f); set => s.Set("length", value); }
            public float angle { get => s.Get("angle", 25f); set => s.Set("angle", value); }
            public Vector3 position { get => s.Get("position", Vector3.zero); set => s.Set("position", value); }
            public Vector3 rotation { get => s.Get("rotation", Vector3.zero); set => s.Set("rotation", value); }
            public Vector3 scale { get => s.Get("scale", Vector3.one); set => s.Set("scale", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.Get<SkinnedMeshRenderer>("skinnedMeshRenderer", null); set => s.Set("skinnedMeshRenderer", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => s.Get("meshShapeType", ParticleSystemMeshShapeType.Vertex); set => s.Set("meshShapeType", value); }
            public float normalOffset { get => s.Get("normalOffset", 0f); set => s.Set("normalOffset", value); }
            public bool useMeshColors { get => s.Get("useMeshColors", true); set => s.Set("useMeshColors", value); }
            public bool useMeshMaterialIndex { get => s.Get("useMeshMaterialIndex", false); set => s.Set("useMeshMaterialIndex", value); }
        }

        public partial struct VelocityOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("space", ParticleSystemSimulationSpace.Local); set => s.Set("space", value); }
            public MinMaxCurve x { get => s.Get("x", new MinMaxCurve(0f)); set => s.Set("x", value); }
            public MinMaxCurve y { get => s.Get("y", new MinMaxCurve(0f)); set => s.Set("y", value); }
            public MinMaxCurve z { get => s.Get("z", new MinMaxCurve(0f)); set => s.Set("z", value); }
            public MinMaxCurve orbitalX { get => s.Get("orbitalX", new MinMaxCurve(0f)); set => s.Set("orbitalX", value); }
            public MinMaxCurve orbitalY { get => s.Get("orbitalY", new MinMaxCurve(0f)); set => s.Set("orbitalY", value); }
            public MinMaxCurve orbitalZ { get => s.Get("orbitalZ", new MinMaxCurve(0f)); set => s.Set("orbitalZ", value); }
            public MinMaxCurve radial { get => s.Get("radial", new MinMaxCurve(0f)); set => s.Set("radial", value); }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxCurve limit { get => s.Get("limit", new MinMaxCurve(1f)); set => s.Set("limit", value); }
            public float dampen { get => s.Get("dampen", 0f); set => s.Set("dampen", value); }
            public MinMaxCurve drag { get => s.Get("drag", new MinMaxCurve(0f)); set => s.Set("drag", value); }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxGradient color { get => s.Get("color", new MinMaxGradient(Color.white)); set => s.Set("color", value); }
        }

        public partial struct SizeOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxCurve size { get => s.Get("size", new MinMaxCurve(1f)); set => s.Set("size", value); }
        }

        public partial struct RotationOverLifetimeModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxCurve z { get => s.Get("z", new MinMaxCurve(0f)); set => s.Set("z", value); }
        }

        public partial struct TextureSheetAnimationModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public int numTilesX { get => s.Get("numTilesX", 1); set => s.Set("numTilesX", value); }
            public int numTilesY { get => s.Get("numTilesY", 1); set => s.Set("numTilesY", value); }
            public MinMaxCurve frameOverTime { get => s.Get("frameOverTime", new MinMaxCurve(0f)); set => s.Set("frameOverTime", value); }
            public int cycleCount { get => s.Get("cycleCount", 1); set => s.Set("cycleCount", value); }
            public MinMaxCurve startFrame { get => s.Get("startFrame", new MinMaxCurve(0f)); set => s.Set("startFrame", value); }
        }

        public partial struct NoiseModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxCurve strength { get => s.Get("strength", new MinMaxCurve(1f)); set => s.Set("strength", value); }
            public float frequency { get => s.Get("frequency", 0.5f); set => s.Set("frequency", value); }
        }

        public partial struct CollisionModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public ParticleSystemCollisionType type { get => s.Get("type", ParticleSystemCollisionType.Planes); set => s.Set("type", value); }
            public ParticleSystemCollisionMode mode { get => s.Get("mode", ParticleSystemCollisionMode.Collision3D); set => s.Set("mode", value); }
            public ParticleSystemCollisionQuality quality { get => s.Get("quality", ParticleSystemCollisionQuality.High); set => s.Set("quality", value); }
            public LayerMask collidesWith { get => s.Get("collidesWith", (LayerMask)(-1)); set => s.Set("collidesWith", value); }
            public MinMaxCurve dampen { get => s.Get("dampen", new MinMaxCurve(0f)); set => s.Set("dampen", value); }
            public MinMaxCurve bounce { get => s.Get("bounce", new MinMaxCurve(1f)); set => s.Set("bounce", value); }
            public MinMaxCurve lifetimeLoss { get => s.Get("lifetimeLoss", new MinMaxCurve(0f)); set => s.Set("lifetimeLoss", value); }
        }

        public partial struct TrailModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxGradient colorOverLifetime { get => s.Get("colorOverLifetime", new MinMaxGradient(Color.white)); set => s.Set("colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => s.Get("colorOverTrail", new MinMaxGradient(Color.white)); set => s.Set("colorOverTrail", value); }
        }

        public partial struct ColorBySpeedModule
        {
            internal Store s;
            public bool enabled { get => s.Get("enabled", false); set => s.Set("enabled", value); }
            public MinMaxGradient color { get => s.Get("color", new MinMaxGradient(Color.white)); set => s.Set("color", value); }
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed partial class ParticleSystemForceField : Behaviour
    {
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public partial struct ParticleSystemJobData { }
}
