// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer (part of the UnityEngine stand-in,
// see README). The simulation is real but drawless: emission over time and by Emit, lifetimes, the
// maxParticles cap, start speed along the shape, gravity and velocity over lifetime.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystem : Component
    {
        // ---- settings (copied by Instantiate) ----
        bool m_Loop = true, m_PlayOnAwake = true;
        float m_Duration = 5f;
        MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_GravityModifier = 0f;
        MinMaxGradient m_StartColor = Color.white;
        ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        int m_MaxParticles = 1000;
        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f;
        bool m_ShapeEnabled = true;
        ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        float m_ShapeAngle = 25f, m_ShapeRadius = 1f;
        Vector3 m_ShapeScale = Vector3.one;
        /// <summary>
        /// Colour, size and rotation over lifetime are stored but never applied to particles in
        /// this stub, so their settings change nothing; in Unity they alter each particle's colour,
        /// size and rotation as it ages.
        /// </summary>
        bool m_ColorOverLifetimeEnabled;
        MinMaxGradient m_ColorOverLifetime = Color.white;
        bool m_SizeOverLifetimeEnabled;
        MinMaxCurve m_SizeOverLifetime = 1f;
        bool m_RotationOverLifetimeEnabled;
        MinMaxCurve m_RotationOverLifetimeZ = 0.7853982f;
        bool m_VelocityOverLifetimeEnabled;
        ParticleSystemSimulationSpace m_VelocitySpace = ParticleSystemSimulationSpace.Local;
        MinMaxCurve m_VelocityX = 0f, m_VelocityY = 0f, m_VelocityZ = 0f;

        // ---- runtime state ----
        internal struct Particle
        {
            public Vector3 position, velocity;
            public float age, lifetime, size, rotation, random;
            public Color32 color;
        }

        [NonSerialized] internal readonly List<Particle> particles = new List<Particle>();
        [NonSerialized] bool m_Playing, m_Emitting, m_Started;
        [NonSerialized] float m_Time, m_EmitDebt;
        /// <summary>
        /// Each system is seeded from a static counter that starts at 12345, so results repeat from
        /// run to run in creation order; Unity's default automatic random seed gives different
        /// results each play.
        /// </summary>
        [NonSerialized] System.Random m_Random = new System.Random(nextSeed++);
        static int nextSeed = 12345;

        internal override bool Ticks => true;

        /// <summary>Adds the renderer, then starts playing when playOnAwake is set (it is by default).</summary>
        internal override void OnAddedToGameObject()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            Awaken();
        }

        void Awaken()
        {
            if (m_Started) return;
            m_Started = true;
            if (m_PlayOnAwake) Play(false);
        }

        // ---- state ----

        public int particleCount => particles.Count;
        public bool isPlaying => m_Playing;
        public bool isEmitting => m_Emitting;
        public bool isStopped => !m_Playing && particles.Count == 0;
        public float time => m_Time;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            m_Started = true;
            if (!m_Playing) { m_Playing = true; m_Time = 0f; m_EmitDebt = 0f; }
            m_Emitting = true;
            if (withChildren) foreach (ParticleSystem c in Children()) c.Play(false);
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>Stops emitting; live particles run out their lives unless the behaviour clears them.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Started = true;
            m_Playing = m_Emitting = false;
            m_Time = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
            if (withChildren) foreach (ParticleSystem c in Children()) c.Stop(false, stopBehavior);
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            particles.Clear();
            if (withChildren) foreach (ParticleSystem c in Children()) c.Clear(false);
        }

        IEnumerable<ParticleSystem> Children()
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                if (ps != this) yield return ps;
        }

        /// <summary>Spawns count particles now with the start settings, playing or not.</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Spawn(null);
        }

        /// <summary>Spawns count particles with the settings the EmitParams override.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }

        float Rand() => (float)m_Random.NextDouble();

        void Spawn(EmitParams? ep)
        {
            if (particles.Count >= m_MaxParticles) return;
            float t = m_Duration > 0f ? m_Time / m_Duration : 0f;
            ShapePoint(out Vector3 pos, out Vector3 dir);
            var p = new Particle
            {
                lifetime = m_StartLifetime.Evaluate(t, Rand()),
                size = m_StartSize.Evaluate(t, Rand()),
                rotation = m_StartRotation.Evaluate(t, Rand()),
                color = m_StartColor.Evaluate(t, Rand()),
                random = Rand(),
            };
            Vector3 velocity = dir * m_StartSpeed.Evaluate(t, Rand());
            // Custom simulation space has no transform in this stub: it spawns like Local here but
            // is treated like World for gravity and velocity in Simulate, whereas Unity simulates
            // it in the customSimulationSpace transform.
            if (m_SimulationSpace == ParticleSystemSimulationSpace.World)
            {
                pos = transform.TransformPoint(pos);
                velocity = transform.TransformDirection(velocity);
            }
            if (ep is EmitParams e)
            {
                if (e.m_PositionSet) pos = e.position;
                if (e.m_VelocitySet) velocity = e.velocity;
                if (e.m_StartSizeSet) p.size = e.startSize;
                if (e.m_StartLifetimeSet) p.lifetime = e.startLifetime;
                if (e.m_StartColorSet) p.color = e.startColor;
            }
            p.position = pos;
            p.velocity = velocity;
            if (p.lifetime > 0f) particles.Add(p);
        }

        /// <summary>A start point and direction in the system's local space, from the shape module.</summary>
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero;
            dir = Vector3.forward;
            if (!m_ShapeEnabled) return;
            // Shape types without a case here, Mesh and Edge, emit every particle from the origin
            // along forward in this stub, where Unity spreads them over the mesh or along the
            // edge.
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.Circle:
                {
                    float a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(Rand());
                    var onDisc = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                    pos = onDisc * m_ShapeRadius;
                    dir = m_ShapeType == ParticleSystemShapeType.Circle ? onDisc.normalized
                        : (Vector3.forward + onDisc * Mathf.Tan(Mathf.Clamp(m_ShapeAngle, 0f, 90f) * Mathf.Deg2Rad)).normalized;
                    break;
                }
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.Rectangle:
                    pos = Vector3.Scale(new Vector3(Rand() - 0.5f, Rand() - 0.5f, m_ShapeType == ParticleSystemShapeType.Box ? Rand() - 0.5f : 0f), m_ShapeScale);
                    break;
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                {
                    Vector3 d;
                    do d = new Vector3(Rand() * 2f - 1f, Rand() * 2f - 1f, Rand() * 2f - 1f); while (d.sqrMagnitude > 1f || d.sqrMagnitude < 1e-6f);
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere && d.z < 0f) d.z = -d.z;
                    dir = d.normalized;
                    pos = d * m_ShapeRadius;
                    break;
                }
            }
        }

        /// <summary>One frame of simulation: ageing, motion, then emission while playing.</summary>
        internal override void EngineTick()
        {
            Awaken();
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Simulate(dt);
        }

        void Simulate(float dt)
        {
            // Gravity is a fixed downward 9.81 here, whereas Unity scales Physics.gravity by the
            // gravity modifier, so a changed project gravity has no effect in this stub.
            var gravity = new Vector3(0f, -9.81f, 0f);
            float gravityScale = m_GravityModifier.Evaluate(m_Duration > 0f ? m_Time / m_Duration : 0f, 0.5f);
            Quaternion toWorld = transform.rotation;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.age += dt;
                if (p.age >= p.lifetime) { particles.RemoveAt(i); continue; }
                // Gravity acts in world space; bring it into local space for local simulation.
                Vector3 g = gravity * gravityScale;
                if (m_SimulationSpace == ParticleSystemSimulationSpace.Local) g = Quaternion.Inverse(toWorld) * g;
                p.velocity += g * dt;
                Vector3 extra = Vector3.zero;
                if (m_VelocityOverLifetimeEnabled)
                {
                    float u = p.age / p.lifetime;
                    extra = new Vector3(m_VelocityX.Evaluate(u, p.random), m_VelocityY.Evaluate(u, p.random), m_VelocityZ.Evaluate(u, p.random));
                    bool moduleLocal = m_VelocitySpace == ParticleSystemSimulationSpace.Local;
                    bool simLocal = m_SimulationSpace == ParticleSystemSimulationSpace.Local;
                    if (moduleLocal && !simLocal) extra = toWorld * extra;
                    else if (!moduleLocal && simLocal) extra = Quaternion.Inverse(toWorld) * extra;
                }
                p.position += (p.velocity + extra) * dt;
                particles[i] = p;
            }

            if (!m_Playing) return;
            m_Time += dt;
            if (m_Emitting && m_EmissionEnabled)
            {
                m_EmitDebt += Mathf.Max(0f, m_RateOverTime.Evaluate(m_Time / Mathf.Max(m_Duration, 1e-4f), Rand())) * dt;
                int n = (int)m_EmitDebt;
                m_EmitDebt -= n;
                for (int i = 0; i < n; i++) Spawn(null);
            }
            if (!m_Loop && m_Time >= m_Duration)
            {
                m_Emitting = false;
                if (particles.Count == 0) m_Playing = false;
            }
            else if (m_Loop && m_Time >= m_Duration) m_Time -= m_Duration;
        }

        // ---- modules: views that write through to their system ----

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.m_Loop; set => ps.m_Loop = value; }
            public bool playOnAwake { get => ps.m_PlayOnAwake; set => ps.m_PlayOnAwake = value; }
            public float duration { get => ps.m_Duration; set => ps.m_Duration = Mathf.Max(0.05f, value); }
            public MinMaxCurve startLifetime { get => ps.m_StartLifetime; set => ps.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.m_StartSpeed; set => ps.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => ps.m_StartSize; set => ps.m_StartSize = value; }
            public MinMaxCurve startRotation { get => ps.m_StartRotation; set => ps.m_StartRotation = value; }
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => ps.m_GravityModifier; set => ps.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_SimulationSpace; set => ps.m_SimulationSpace = value; }
            public int maxParticles { get => ps.m_MaxParticles; set => ps.m_MaxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_EmissionEnabled; set => ps.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.m_RateOverTime; set => ps.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_ShapeEnabled; set => ps.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.m_ShapeType; set => ps.m_ShapeType = value; }
            public float angle { get => ps.m_ShapeAngle; set => ps.m_ShapeAngle = value; }
            public float radius { get => ps.m_ShapeRadius; set => ps.m_ShapeRadius = value; }
            public Vector3 scale { get => ps.m_ShapeScale; set => ps.m_ShapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_ColorOverLifetimeEnabled; set => ps.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => ps.m_ColorOverLifetime; set => ps.m_ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_SizeOverLifetimeEnabled; set => ps.m_SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => ps.m_SizeOverLifetime; set => ps.m_SizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_RotationOverLifetimeEnabled; set => ps.m_RotationOverLifetimeEnabled = value; }
            public MinMaxCurve z { get => ps.m_RotationOverLifetimeZ; set => ps.m_RotationOverLifetimeZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_VelocityOverLifetimeEnabled; set => ps.m_VelocityOverLifetimeEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.m_VelocitySpace; set => ps.m_VelocitySpace = value; }
            public MinMaxCurve x { get => ps.m_VelocityX; set => ps.m_VelocityX = value; }
            public MinMaxCurve y { get => ps.m_VelocityY; set => ps.m_VelocityY = value; }
            public MinMaxCurve z { get => ps.m_VelocityZ; set => ps.m_VelocityZ = value; }
        }

        // ---- value types ----

        /// <summary>A constant, a random value between two constants, or a curve times a multiplier.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_CurveMultiplier, m_ConstantMin, m_ConstantMax;
            AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }

            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);

            /// <summary>The value at normalised time; lerpFactor picks between the two constants or curves.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                // TwoCurves mode falls to the default branch and returns the max constant in this
                // stub, where Unity lerps between the min and max curves by lerpFactor.
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax != null ? m_CurveMax.Evaluate(time) : 0f) * m_CurveMultiplier;
                    default: return m_ConstantMax;
                }
            }
        }

        /// <summary>A colour or a gradient.</summary>
        [Serializable]
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Color m_ColorMax;
            Gradient m_GradientMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            /// <summary>
            /// lerpFactor is ignored, and every mode but Gradient returns the single colour in this
            /// stub; Unity's TwoColors and TwoGradients modes lerp between two values by
            /// lerpFactor.
            /// </summary>
            public Color Evaluate(float time, float lerpFactor) => m_Mode switch
            {
                ParticleSystemGradientMode.Gradient => m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white,
                _ => m_ColorMax,
            };
        }

        /// <summary>Overrides for Emit: only the members that were set replace the system's start values.</summary>
        public struct EmitParams
        {
            Vector3 m_Position, m_Velocity;
            float m_StartSize, m_StartLifetime;
            Color32 m_StartColor;
            internal bool m_PositionSet, m_VelocitySet, m_StartSizeSet, m_StartLifetimeSet, m_StartColorSet;

            /// <summary>The start position, in the system's simulation space.</summary>
            public Vector3 position { get => m_Position; set { m_Position = value; m_PositionSet = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_VelocitySet = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; m_StartSizeSet = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_StartLifetimeSet = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_StartColorSet = true; } }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;

        /// <summary>The world box around the live particles (each grown by its size), or a point at the position.</summary>
        public override Bounds bounds
        {
            get
            {
                ParticleSystem ps = GetComponent<ParticleSystem>();
                if (ps == null || ps.particles.Count == 0) return base.bounds;
                bool world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
                Bounds b = default;
                for (int i = 0; i < ps.particles.Count; i++)
                {
                    ParticleSystem.Particle p = ps.particles[i];
                    var pb = new Bounds(world ? p.position : transform.TransformPoint(p.position), Vector3.one * p.size);
                    if (i == 0) b = pb; else b.Encapsulate(pb);
                }
                return b;
            }
        }
    }
}
