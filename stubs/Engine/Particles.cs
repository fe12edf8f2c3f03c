// Stand-in for the Unity engine's particle system: the modules this repository sets (struct modules
// that write through to their system), Emit, Stop and a count of live particles. Particles are kept
// as data until their lifetime ends; nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        private readonly List<float> ends = new List<float>();
        private float lifetime, speed, size;
        private int max = 1000;
        private bool awakePlay = true, looping = true, emits = true, shaped = true, fades;
        private ParticleSystemSimulationSpace space;
        private MinMaxGradient start = new MinMaxGradient(Color.white), life = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule { system = this };

        public EmissionModule emission => new EmissionModule { system = this };

        public ShapeModule shape => new ShapeModule { system = this };

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { system = this };

        public int particleCount
        {
            get
            {
                // Lifetimes run on Time.unscaledTime here; Unity particles follow scaled time
                // unless the main module's useUnscaledTime is set.
                ends.RemoveAll(end => end <= Time.unscaledTime);
                return ends.Count;
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // Only the start lifetime is kept, and the count is not capped at maxParticles as it
            // is in Unity.
            for (int i = 0; i < count; i++) ends.Add(Time.unscaledTime + emitParams.startLifetime);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ends.Clear();
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public Color startColor { get; set; }

            public float startSize { get; set; }

            public float startLifetime { get; set; }
        }

        public struct MainModule
        {
            internal ParticleSystem system;

            public bool playOnAwake { get => system.awakePlay; set => system.awakePlay = value; }

            public bool loop { get => system.looping; set => system.looping = value; }

            public float startLifetime { get => system.lifetime; set => system.lifetime = value; }

            public float startSpeed { get => system.speed; set => system.speed = value; }

            public float startSize { get => system.size; set => system.size = value; }

            public int maxParticles { get => system.max; set => system.max = value; }

            public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }

            public MinMaxGradient startColor { get => system.start; set => system.start = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;

            public bool enabled { get => system.emits; set => system.emits = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;

            public bool enabled { get => system.shaped; set => system.shaped = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;

            public bool enabled { get => system.fades; set => system.fades = value; }

            public MinMaxGradient color { get => system.life; set => system.life = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }

            public Color color { get; set; }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }

            public Gradient gradient { get; set; }

            public Gradient gradientMin { get; set; }

            public Gradient gradientMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
