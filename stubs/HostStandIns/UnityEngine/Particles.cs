// Stands in for UnityEngine.ParticleSystem, its module views and ParticleSystemRenderer: settings are held by
// the system (the modules read and write through to it), emitted particles are only counted, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Edge }
public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

public class ParticleSystemRenderer : Renderer
{
    public float maxParticleSize { get; set; } = 0.5f;
    public ParticleSystemRenderMode renderMode { get; set; }
}

public class ParticleSystem : Component
{
    readonly Dictionary<string, object> _values = new();
    Burst[] _bursts = Array.Empty<Burst>();

    // Module settings are kept by module and property name.
    internal T Get<T>(T otherwise, string module = "", [CallerMemberName] string key = "") =>
        _values.TryGetValue(module + key, out var v) ? (T)v : otherwise;

    internal void Set(object value, string module = "", [CallerMemberName] string key = "") => _values[module + key] = value;

    public bool isPlaying { get; private set; }
    public int particleCount { get; private set; }

    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public ColorBySpeedModule colorBySpeed => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);

    void Awake()
    {
        if (main.playOnAwake) isPlaying = true;
    }

    public void Play() => isPlaying = true;
    /// <summary>
    /// Both overloads only set this system's flag. Child particle systems are never played, though
    /// Unity plays them by default.
    /// </summary>
    public void Play(bool withChildren) => isPlaying = true;

    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        isPlaying = false;
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
    }

    public void Clear() => particleCount = 0;
    /// <summary>
    /// The count is clamped to maxParticles as in Unity, but particles never age here. The count
    /// only falls through Clear or through Stop with StopEmittingAndClear, for example Emit(600)
    /// twice with the default of 1000 stays at 1000 until cleared.
    /// </summary>
    public void Emit(int count) => particleCount = Math.Min(main.maxParticles, particleCount + count);
    /// <summary>
    /// This does nothing: nothing is advanced and particleCount does not change, whereas Unity
    /// advances the simulation by t seconds.
    /// </summary>
    public void Simulate(float t, bool withChildren, bool restart) { }

    public int GetParticles(Particle[] particles)
    {
        int n = Math.Min(particleCount, particles.Length);
        // The array is filled with default Particle values rather than live particle data. Only
        // the returned count, min(particleCount, array length), matches Unity.
        for (int i = 0; i < n; i++) particles[i] = default;
        return n;
    }

    public struct Particle
    {
        /// <summary>
        /// Every particle reports startSize.constant times startSizeMultiplier, for example 1 × 1 =
        /// 1 by default. Unlike Unity, this leaves out random ranges, size over lifetime and the
        /// particle's own state.
        /// </summary>
        public float GetCurrentSize(ParticleSystem system) => system.main.startSize.constant * system.main.startSizeMultiplier;
    }

    public struct Burst
    {
        public float time;

        public Burst(float time, short count) { this.time = time; this.count = count; }

        public MinMaxCurve count { get; set; }
    }

    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant) : this(constant, constant) { }

        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

        public float constantMin { get; }
        public float constantMax { get; }
        public float constant => constantMax;

        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    public struct MinMaxGradient
    {
        public MinMaxGradient(Color color) { this.color = color; mode = ParticleSystemGradientMode.Color; gradient = null; }

        public MinMaxGradient(Gradient gradient) { color = Color.white; mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }

        public Color color { get; }
        public Gradient gradient { get; }
        public ParticleSystemGradientMode mode { get; }

        public static implicit operator MinMaxGradient(Color color) => new(color);
    }

    public struct MainModule
    {
        readonly ParticleSystem _ps;

        internal MainModule(ParticleSystem ps) => _ps = ps;

        public float duration { get => _ps.Get(5f); set => _ps.Set(value); }
        public bool loop { get => _ps.Get(true); set => _ps.Set(value); }
        public bool playOnAwake { get => _ps.Get(true); set => _ps.Set(value); }
        public int maxParticles { get => _ps.Get(1000); set => _ps.Set(value); }
        public MinMaxCurve startDelay { get => _ps.Get(new MinMaxCurve(0f)); set => _ps.Set(value); }
        public MinMaxCurve startLifetime { get => _ps.Get(new MinMaxCurve(5f)); set => _ps.Set(value); }
        public float startLifetimeMultiplier { get => _ps.Get(1f); set => _ps.Set(value); }
        public MinMaxCurve startSize { get => _ps.Get(new MinMaxCurve(1f)); set => _ps.Set(value); }
        public float startSizeMultiplier { get => _ps.Get(1f); set => _ps.Set(value); }
        public MinMaxCurve startSpeed { get => _ps.Get(new MinMaxCurve(5f)); set => _ps.Set(value); }
        public MinMaxGradient startColor { get => _ps.Get(new MinMaxGradient(Color.white)); set => _ps.Set(value); }
        public MinMaxCurve gravityModifier { get => _ps.Get(new MinMaxCurve(0f)); set => _ps.Set(value); }
        public ParticleSystemScalingMode scalingMode => _ps.Get(ParticleSystemScalingMode.Local);
        public ParticleSystemSimulationSpace simulationSpace => _ps.Get(ParticleSystemSimulationSpace.Local);
        public ParticleSystemStopAction stopAction => _ps.Get(ParticleSystemStopAction.None);
    }

    public struct EmissionModule
    {
        readonly ParticleSystem _ps;

        internal EmissionModule(ParticleSystem ps) => _ps = ps;

        public bool enabled { get => _ps.Get(true, "emission."); set => _ps.Set(value, "emission."); }
        public MinMaxCurve rateOverTime { get => _ps.Get(new MinMaxCurve(10f)); set => _ps.Set(value); }
        public float rateOverTimeMultiplier { get => _ps.Get(1f); set => _ps.Set(value); }
        public int burstCount => _ps._bursts.Length;

        public void SetBursts(Burst[] bursts) => _ps._bursts = (Burst[])bursts.Clone();

        public int GetBursts(Burst[] bursts)
        {
            int n = Math.Min(bursts.Length, _ps._bursts.Length);
            Array.Copy(_ps._bursts, bursts, n);
            return n;
        }
    }

    public struct ShapeModule
    {
        readonly ParticleSystem _ps;

        internal ShapeModule(ParticleSystem ps) => _ps = ps;

        public ParticleSystemShapeType shapeType { get => _ps.Get(ParticleSystemShapeType.Cone); set => _ps.Set(value); }
        public float radius { get => _ps.Get(1f); set => _ps.Set(value); }
        public Vector3 rotation { get => _ps.Get(Vector3.zero); set => _ps.Set(value); }
    }

    public struct ColorOverLifetimeModule
    {
        readonly ParticleSystem _ps;

        internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;

        public bool enabled { get => _ps.Get(false, "colorOverLifetime."); set => _ps.Set(value, "colorOverLifetime."); }
        public MinMaxGradient color { get => _ps.Get(new MinMaxGradient(Color.white)); set => _ps.Set(value); }
    }

    public struct ColorBySpeedModule
    {
        readonly ParticleSystem _ps;

        internal ColorBySpeedModule(ParticleSystem ps) => _ps = ps;

        public bool enabled { get => _ps.Get(false, "colorBySpeed."); set => _ps.Set(value, "colorBySpeed."); }
    }

    public struct SizeOverLifetimeModule
    {
        readonly ParticleSystem _ps;

        internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;

        public bool enabled => _ps.Get(false, "sizeOverLifetime.");
    }
}
