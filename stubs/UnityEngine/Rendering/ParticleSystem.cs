// Stand-in for UnityEngine's ParticleSystem and its modules (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    // Settings live on the system (one serialized object, copied by Instantiate); the module structs read and write it.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f), startSpeed = new MinMaxCurve(5f), startSize = new MinMaxCurve(1f),
                startRotation = new MinMaxCurve(0f), gravityModifier = new MinMaxCurve(0f);
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emission = true;
            public float rateOverTime = 10f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            public float randomDirectionAmount;
            public bool colorOverLifetime, colorBySpeed, trails, sizeOverLifetime, rotationOverLifetime, velocityOverLifetime;
            public MinMaxGradient lifetimeColor = new MinMaxGradient(new Gradient()), speedColor = new MinMaxGradient(new Gradient()),
                trailLifetimeColor = new MinMaxGradient(Color.white), trailColor = new MinMaxGradient(Color.white);
            public MinMaxCurve size = new MinMaxCurve(1f), rotationZ = new MinMaxCurve(0f),
                velocityX = new MinMaxCurve(0f), velocityY = new MinMaxCurve(0f), velocityZ = new MinMaxCurve(0f);
            public ParticleSystemSimulationSpace velocitySpace;
        }

        [SerializeField] internal Settings settings = new Settings();
        readonly List<float> deaths = new List<float>(); // the time each live particle dies
        bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => playing;

        public int particleCount
        {
            get
            {
                // Particles here are only death times, with no position, velocity, size or colour,
                // so this count depends only on Emit, Clear and Time.time, unlike Unity's
                // simulated particles.
                deaths.RemoveAll(t => t <= Time.time);
                return deaths.Count;
            }
        }

        // Adds up to count particles, as many as main.maxParticles leaves room for, each living its start lifetime.
        public void Emit(int count)
        {
            int room = settings.maxParticles - particleCount;
            // Emit reads only maxParticles and startLifetime, so the other start, shape and module
            // settings have no effect on particles here, unlike in Unity.
            for (int i = 0; i < Math.Min(count, room); i++) deaths.Add(Time.time + settings.startLifetime.Evaluate(0f, Random.value));
        }

        /// <summary>
        /// Play here only sets the flag that isPlaying reads, and it does not start emission at
        /// rateOverTime or any simulation, which Unity's Play does.
        /// </summary>
        public void Play(bool withChildren = true) => Each(withChildren, p => p.playing = true);
        public void Clear(bool withChildren = true) => Each(withChildren, p => p.deaths.Clear());

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p =>
            {
                // Stopping only clears the flag, and with StopEmittingAndClear the particles too;
                // existing particles keep their death times and nothing else winds down as it does
                // in Unity.
                p.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.deaths.Clear();
            });

        void Each(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) action(this);
            else foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) action(p);
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            Settings S => system.settings;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve startRotation { get => S.startRotation; set => S.startRotation = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.emission; set => system.settings.emission = value; }
            public float rateOverTimeMultiplier { get => system.settings.rateOverTime; set => system.settings.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public ParticleSystemShapeType shapeType { get => system.settings.shapeType; set => system.settings.shapeType = value; }
            public Vector3 scale { get => system.settings.shapeScale; set => system.settings.shapeScale = value; }
            public float randomDirectionAmount { get => system.settings.randomDirectionAmount; set => system.settings.randomDirectionAmount = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.colorOverLifetime; set => system.settings.colorOverLifetime = value; }
            public MinMaxGradient color { get => system.settings.lifetimeColor; set => system.settings.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.colorBySpeed; set => system.settings.colorBySpeed = value; }
            public MinMaxGradient color { get => system.settings.speedColor; set => system.settings.speedColor = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.trails; set => system.settings.trails = value; }
            public MinMaxGradient colorOverLifetime { get => system.settings.trailLifetimeColor; set => system.settings.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => system.settings.trailColor; set => system.settings.trailColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.sizeOverLifetime; set => system.settings.sizeOverLifetime = value; }
            public MinMaxCurve size { get => system.settings.size; set => system.settings.size = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal RotationOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.rotationOverLifetime; set => system.settings.rotationOverLifetime = value; }
            public MinMaxCurve z { get => system.settings.rotationZ; set => system.settings.rotationZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.settings.velocityOverLifetime; set => system.settings.velocityOverLifetime = value; }
            public ParticleSystemSimulationSpace space { get => system.settings.velocitySpace; set => system.settings.velocitySpace = value; }
            public MinMaxCurve x { get => system.settings.velocityX; set => system.settings.velocityX = value; }
            public MinMaxCurve y { get => system.settings.velocityY; set => system.settings.velocityY = value; }
            public MinMaxCurve z { get => system.settings.velocityZ; set => system.settings.velocityZ = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [field: SerializeField] public ParticleSystemCurveMode mode { get; set; }
            [field: SerializeField] public float constantMin { get; set; }
            [field: SerializeField] public float constantMax { get; set; }
            [field: SerializeField] public float curveMultiplier { get; set; }
            [field: SerializeField] public AnimationCurve curveMin { get; set; }
            [field: SerializeField] public AnimationCurve curveMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            // time: normalized 0..1; lerpFactor: where between the min and max the value falls.
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax.Evaluate(time) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(curveMin.Evaluate(time), curveMax.Evaluate(time), lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [field: SerializeField] public ParticleSystemGradientMode mode { get; set; }
            [field: SerializeField] public Color colorMin { get; set; }
            [field: SerializeField] public Color colorMax { get; set; }
            [field: SerializeField] public Gradient gradientMin { get; set; }
            [field: SerializeField] public Gradient gradientMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
