// Stands in for Unity's assembly UnityEngine.ParticleSystemModule, because Unity can't be had here.
// A small real simulation: emission over time from the shape, particles moving and dying, in the system's
// local space; StandInHost.Step advances playing systems.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each ParticleSystem keeps its settings and live particles in its own fields, and the module
    /// structs only read and write those fields. SyncState plays or clears the system as its object
    /// activates or deactivates, and Advance ages, moves and emits particles once per host frame.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    /// <summary>
    /// Only five of Unity's shape types exist here, and SamplePoint treats any other value as a
    /// cone.
    /// </summary>
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    /// <summary>
    /// Unity's TwoCurves mode (2) is absent here, and a MinMaxCurve whose mode holds that value
    /// evaluates to constantMax through the default branch.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position, velocity;
            public float remainingLifetime, startLifetime, startSize;
            public Color32 startColor;
            public uint randomSeed;
        }

        /// <summary>A constant, a random value between two constants, or a curve (times curveMultiplier) over 0..1.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time, float lerpFactor = 0f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return constantMax;
                }
            }

            /// <summary>The constant itself for constant modes (scaling both for two constants), else curveMultiplier.</summary>
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants) { constantMin = constantMax == 0f ? value : constantMin * value / constantMax; constantMax = value; }
                    else if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else curveMultiplier = value;
                }
            }
        }

        /// <summary>
        /// Unlike Unity's main module, which also sets duration, loop, playOnAwake, startSize,
        /// startColor and more, this one sets only maxParticles, startLifetime and startSpeed, and
        /// the last two have no getter. Every other setting keeps the default given below.
        /// </summary>
        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Math.Max(0, value); }
            public MinMaxCurve startLifetime { set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { set => s.m_StartSpeed = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public MinMaxCurve rateOverTime { set => s.m_RateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.m_RateOverTime.Multiplier; set => s.m_RateOverTime.Multiplier = value; }
        }

        /// <summary>
        /// Unity's shape module also sets enabled, radius and angle, but here they stay fixed at
        /// true, 1 and 25 degrees. Here meshShapeType and rotation can only be written.
        /// </summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public ParticleSystemMeshShapeType meshShapeType { set => s.m_MeshShapeType = value; }
            public Mesh mesh { get => s.m_ShapeMesh; set => s.m_ShapeMesh = value; }
            public Vector3 position { get => s.m_ShapePosition; set => s.m_ShapePosition = value; }
            public Vector3 rotation { set => s.m_ShapeRotation = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
        }

        // Settings (Unity's defaults for a new system).
        private float m_Duration = 5f;
        private bool m_Loop = true, m_PlayOnAwake = true, m_EmissionEnabled = true, m_ShapeEnabled = true, m_UseAutoRandomSeed = true;
        private int m_MaxParticles = 1000;
        private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_RateOverTime = 10f;
        private Color m_StartColor = Color.white;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private ParticleSystemMeshShapeType m_MeshShapeType = ParticleSystemMeshShapeType.Vertex;
        private Mesh m_ShapeMesh;
        private float m_Radius = 1f, m_Angle = 25f;
        private Vector3 m_ShapePosition = Vector3.zero, m_ShapeRotation = Vector3.zero, m_ShapeScale = Vector3.one;
        private uint m_RandomSeed;

        // State.
        private List<Particle> m_Particles = new List<Particle>();
        private bool m_Playing, m_WasActive;
        private float m_Time, m_EmitCarry;
        private uint m_Rng = 1;
        private Mesh m_CachedMesh;
        private int m_CachedVersion = -1;
        private Vector3[] m_MeshVertices;
        private int[] m_MeshTriangles;
        private float[] m_MeshAreas;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public bool isPlaying => m_Playing;
        public bool isEmitting => m_Playing && m_EmissionEnabled && (m_Loop || m_Time < m_Duration);
        public int particleCount => m_Particles.Count;
        public bool useAutoRandomSeed { get => m_UseAutoRandomSeed; set => m_UseAutoRandomSeed = value; }

        /// <summary>Can only be set while the system is stopped (an error is logged otherwise).</summary>
        public uint randomSeed
        {
            get => m_RandomSeed;
            set
            {
                if (m_Playing) { Debug.LogError("Setting the random seed while the system is playing is not supported. Stop the system first."); return; }
                m_RandomSeed = value;
            }
        }

        internal override void ResetClone()
        {
            m_Particles = new List<Particle>(m_Particles);
            m_Playing = m_WasActive = false;
        }

        /// <summary>Plays on activation when playOnAwake; deactivation stops and clears.</summary>
        internal override void SyncState()
        {
            bool active = gameObject.activeInHierarchy && !m_Destroyed;
            if (active && !m_WasActive && m_PlayOnAwake) PlayOne();
            if (!active && m_WasActive) { StopOne(ParticleSystemStopBehavior.StopEmittingAndClear); }
            m_WasActive = active;
        }

        private ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (var s in Targets(withChildren)) s.PlayOne(); }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var s in Targets(withChildren)) s.StopOne(stopBehavior); }
        public void Clear(bool withChildren = true) { foreach (var s in Targets(withChildren)) s.m_Particles.Clear(); }

        private void PlayOne()
        {
            if (m_Playing) return;
            Restart();
            m_Playing = true;
        }

        private void StopOne(ParticleSystemStopBehavior behavior)
        {
            m_Playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles.Clear();
        }

        private void Restart()
        {
            m_Time = m_EmitCarry = 0f;
            uint seed = m_UseAutoRandomSeed ? (uint)Random.Range(int.MinValue, int.MaxValue) : m_RandomSeed;
            m_Rng = seed == 0 ? 0x9E3779B9u : seed;
        }

        private float Next()
        {
            m_Rng ^= m_Rng << 13;
            m_Rng ^= m_Rng >> 17;
            m_Rng ^= m_Rng << 5;
            return (m_Rng >> 8) / 16777216f;
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);

        /// <summary>Copies up to size live particles into the array; returns how many.</summary>
        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, particles.Length), m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        /// <summary>Replaces the live particles with the first size ones; those with no lifetime left die.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length) && m_Particles.Count < m_MaxParticles; i++)
                if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }

        /// <summary>Emits count particles now from the shape, up to maxParticles.</summary>
        public void Emit(int count)
        {
            var shapeMatrix = Matrix4x4.TRS(m_ShapePosition, Quaternion.Euler(m_ShapeRotation), m_ShapeScale);
            float t = m_Duration > 0f ? (m_Time % m_Duration) / m_Duration : 0f;
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                if (!SamplePoint(out var point, out var direction)) return;
                if (m_ShapeEnabled)
                {
                    point = shapeMatrix.MultiplyPoint3x4(point);
                    direction = shapeMatrix.MultiplyVector(direction).normalized;
                }
                else
                {
                    point = Vector3.zero;
                    direction = Vector3.forward;
                }
                float lifetime = m_StartLifetime.Evaluate(t, Next());
                m_Particles.Add(new Particle
                {
                    position = point,
                    velocity = direction * m_StartSpeed.Evaluate(t, Next()),
                    remainingLifetime = lifetime,
                    startLifetime = lifetime,
                    startSize = m_StartSize.Evaluate(t, Next()),
                    startColor = m_StartColor,
                    randomSeed = m_Rng
                });
            }
        }

        /// <summary>A point and direction in the shape's own space.</summary>
        private bool SamplePoint(out Vector3 point, out Vector3 direction)
        {
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Box:
                    point = new Vector3(Next() - 0.5f, Next() - 0.5f, Next() - 0.5f);
                    direction = Vector3.forward;
                    return true;
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    do direction = new Vector3(Next() * 2f - 1f, Next() * 2f - 1f, Next() * 2f - 1f); while (direction.sqrMagnitude > 1f || direction.sqrMagnitude < 1e-6f);
                    direction = direction.normalized;
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere) direction.z = Math.Abs(direction.z);
                    point = direction * (m_Radius * MathF.Cbrt(Next()));
                    return true;
                case ParticleSystemShapeType.Mesh:
                    return SampleMesh(out point, out direction);
                default:
                    float a = Next() * 2f * MathF.PI, r = m_Radius * MathF.Sqrt(Next()), spread = MathF.Tan(m_Angle * MathF.PI / 180f);
                    point = new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, 0f);
                    direction = new Vector3(point.x / Math.Max(m_Radius, 1e-6f) * spread, point.y / Math.Max(m_Radius, 1e-6f) * spread, 1f).normalized;
                    return true;
            }
        }

        private bool SampleMesh(out Vector3 point, out Vector3 direction)
        {
            point = direction = Vector3.zero;
            if (m_ShapeMesh == null) return false;
            if (!ReferenceEquals(m_CachedMesh, m_ShapeMesh) || m_CachedVersion != m_ShapeMesh.m_Version)
            {
                m_CachedMesh = m_ShapeMesh;
                m_CachedVersion = m_ShapeMesh.m_Version;
                m_MeshVertices = m_ShapeMesh.vertices;
                m_MeshTriangles = m_ShapeMesh.triangles;
                m_MeshAreas = new float[m_MeshTriangles.Length / 3];
                float total = 0f;
                for (int i = 0; i < m_MeshAreas.Length; i++)
                    m_MeshAreas[i] = total += Normal(i).magnitude * 0.5f;
            }
            if (m_MeshVertices.Length == 0) return false;
            if (m_MeshShapeType == ParticleSystemMeshShapeType.Vertex || m_MeshAreas.Length == 0)
            {
                point = m_MeshVertices[Math.Min((int)(Next() * m_MeshVertices.Length), m_MeshVertices.Length - 1)];
                // Every particle emitted from a mesh vertex moves along +Y here, whereas Unity
                // sends such particles along the mesh's vertex normals.
                direction = Vector3.up;
                return true;
            }
            float pick = Next() * m_MeshAreas[m_MeshAreas.Length - 1];
            int tri = Array.BinarySearch(m_MeshAreas, pick);
            tri = Math.Min(tri < 0 ? ~tri : tri, m_MeshAreas.Length - 1);
            Vector3 v0 = m_MeshVertices[m_MeshTriangles[tri * 3]], v1 = m_MeshVertices[m_MeshTriangles[tri * 3 + 1]], v2 = m_MeshVertices[m_MeshTriangles[tri * 3 + 2]];
            direction = Normal(tri).normalized;
            if (m_MeshShapeType == ParticleSystemMeshShapeType.Edge)
            {
                int edge = Math.Min((int)(Next() * 3f), 2);
                Vector3 a = edge == 0 ? v0 : edge == 1 ? v1 : v2, b = edge == 0 ? v1 : edge == 1 ? v2 : v0;
                point = a + (b - a) * Next();
                return true;
            }
            float u = Next(), v = Next();
            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
            point = v0 + (v1 - v0) * u + (v2 - v0) * v;
            return true;
        }

        /// <summary>The front-face normal (clockwise winding) of triangle i, as long as twice its area.</summary>
        private Vector3 Normal(int i)
        {
            Vector3 a = m_MeshVertices[m_MeshTriangles[i * 3]], b = m_MeshVertices[m_MeshTriangles[i * 3 + 1]], c = m_MeshVertices[m_MeshTriangles[i * 3 + 2]];
            return Vector3.Cross(b - a, c - a);
        }

        /// <summary>One frame: particles age and move, dead ones go, and a playing system emits at its rate.</summary>
        internal void Advance(float dt)
        {
            if (!m_Playing && m_Particles.Count == 0) return;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            if (!m_Playing) return;
            if (isEmitting)
            {
                float t = (m_Time % m_Duration) / m_Duration;
                m_EmitCarry += m_RateOverTime.Evaluate(t, Next()) * dt;
                int count = (int)m_EmitCarry;
                m_EmitCarry -= count;
                Emit(count);
            }
            m_Time += dt;
            if (!m_Loop && m_Time >= m_Duration && m_Particles.Count == 0) m_Playing = false;
        }
    }
}
