// Stand-in for UnityEngine.ParticleSystemModule (UnityEngine.ParticleSystem): a particle system's play state and modules.
namespace UnityEngine;

public sealed partial class ParticleSystem : Component
{
    public ParticleSystem(IntPtr pointer) : base(pointer)
    {
    }

    public ParticleSystem()
    {
    }

    public partial struct MainModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool loop { get => m_ParticleSystem.Loop; set => m_ParticleSystem.Loop = value; }

        public bool playOnAwake { get => m_ParticleSystem.PlayOnAwake; set => m_ParticleSystem.PlayOnAwake = value; }

        public float duration { get => m_ParticleSystem.Duration; set => m_ParticleSystem.Duration = value; }

        public float simulationSpeed { get => m_ParticleSystem.SimulationSpeed; set => m_ParticleSystem.SimulationSpeed = value; }

        public int maxParticles { get => m_ParticleSystem.MaxParticles; set => m_ParticleSystem.MaxParticles = value; }

        public float startDelayMultiplier { get => m_ParticleSystem.StartDelay; set => m_ParticleSystem.StartDelay = value; }

        public float startLifetimeMultiplier { get => m_ParticleSystem.StartLifetime; set => m_ParticleSystem.StartLifetime = value; }
    }

    public partial struct EmissionModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool enabled { get => m_ParticleSystem.EmissionEnabled; set => m_ParticleSystem.EmissionEnabled = value; }

        public float rateOverTimeMultiplier { get => m_ParticleSystem.RateOverTime; set => m_ParticleSystem.RateOverTime = value; }
    }

    public partial struct TriggerModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool enabled { get => m_ParticleSystem.TriggerEnabled; set => m_ParticleSystem.TriggerEnabled = value; }
    }

    public partial struct SubEmittersModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool enabled { get => m_ParticleSystem.SubEmittersEnabled; set => m_ParticleSystem.SubEmittersEnabled = value; }

        public int subEmittersCount => 0;
    }

    public partial struct LightsModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool enabled { get => m_ParticleSystem.LightsEnabled; set => m_ParticleSystem.LightsEnabled = value; }

        public Light? light { get => m_ParticleSystem.LightsLight; set => m_ParticleSystem.LightsLight = value; }
    }

    public partial struct ExternalForcesModule
    {
        internal ParticleSystem m_ParticleSystem;

        public bool enabled { get => m_ParticleSystem.ExternalForcesEnabled; set => m_ParticleSystem.ExternalForcesEnabled = value; }
    }

    internal bool Loop { get; set; } = true;
    internal bool PlayOnAwake { get; set; } = true;
    internal float Duration { get; set; } = 5f;
    internal float SimulationSpeed { get; set; } = 1f;
    internal int MaxParticles { get; set; } = 1000;
    internal float StartDelay { get; set; }
    internal float StartLifetime { get; set; } = 5f;
    internal bool EmissionEnabled { get; set; } = true;
    internal float RateOverTime { get; set; } = 10f;
    internal bool TriggerEnabled { get; set; }
    internal bool SubEmittersEnabled { get; set; }
    internal bool LightsEnabled { get; set; }
    internal Light? LightsLight { get; set; }
    internal bool ExternalForcesEnabled { get; set; }

    public MainModule main => new() { m_ParticleSystem = this };
    public EmissionModule emission => new() { m_ParticleSystem = this };
    public TriggerModule trigger => new() { m_ParticleSystem = this };
    public SubEmittersModule subEmitters => new() { m_ParticleSystem = this };
    public LightsModule lights => new() { m_ParticleSystem = this };
    public ExternalForcesModule externalForces => new() { m_ParticleSystem = this };

    public bool isPlaying { get; private set; }
    public bool isPaused { get; private set; }
    public bool isStopped => !isPlaying && !isPaused;
    public bool isEmitting => isPlaying && EmissionEnabled;
    public int particleCount { get; private set; }
    public float time { get; set; }
    public bool useAutoRandomSeed { get; set; } = true;
    public uint randomSeed { get; set; }

    public void Play() => Play(true);

    /// <summary>
    /// withChildren is ignored here and in Pause, Stop and Clear; Unity applies these to child
    /// systems too.
    /// </summary>
    public void Play(bool withChildren)
    {
        isPlaying = true;
        isPaused = false;
    }

    public void Pause() => Pause(true);

    public void Pause(bool withChildren)
    {
        isPlaying = false;
        isPaused = true;
    }

    public void Stop() => Stop(true);

    public void Stop(bool withChildren)
    {
        isPlaying = false;
        isPaused = false;
    }

    public void Clear() => Clear(true);

    public void Clear(bool withChildren) => particleCount = 0;

    /// <summary>
    /// Only raises a count: no particle ever expires, so IsAlive stays true until Clear.
    /// </summary>
    public void Emit(int count) => particleCount = Math.Min(MaxParticles, particleCount + Math.Max(0, count));

    public bool IsAlive() => IsAlive(true);

    public bool IsAlive(bool withChildren) => isPlaying || particleCount > 0;

    /// <summary>
    /// Adds t to time; Unity's Simulate(t) restarts by default and pauses.
    /// </summary>
    public void Simulate(float t) => time += t;

    public void Simulate(float t, bool withChildren, bool restart) => time = restart ? t : time + t;
}
