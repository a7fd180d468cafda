// Stands in for the engine's ParticleSystem and its modules: a plain stand-in, not the real thing (no particles move; the live count is modelled).
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        // Live particles are modelled, not simulated: a steady rate emits rate x seconds, a burst or an
        // explicit Emit adds its count, and each lives for the longest start lifetime; the total is
        // capped by maxParticles. Emission over distance is not modelled (nothing here tracks movement).
        // A system added to an object starts playing at once (playOnAwake).
        private bool m_Playing = true;
        private bool m_Emitting = true;
        private float m_PlayTime = Time.time;
        private float m_StopTime;
        private float m_ClearTime = float.NegativeInfinity;
        // Explicit emissions as (time, count, lifetime).
        private readonly List<Vector3> m_Emitted = new List<Vector3>();
        private Burst[] m_Bursts = new Burst[0];

        private bool m_MainLoop = true;
        private float m_MainDuration = 5f;
        private MinMaxCurve m_MainStartLifetime = new MinMaxCurve(5f);
        private MinMaxCurve m_MainStartSpeed = new MinMaxCurve(5f);
        private MinMaxCurve m_MainStartSize = new MinMaxCurve(1f);
        private MinMaxGradient m_MainStartColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private MinMaxCurve m_MainStartRotation = new MinMaxCurve(0f);
        private MinMaxCurve m_MainGravityModifier = new MinMaxCurve(0f);
        private int m_MainMaxParticles = 1000;
        private ParticleSystemSimulationSpace m_MainSimulationSpace = ParticleSystemSimulationSpace.Local;
        private ParticleSystemScalingMode m_MainScalingMode = ParticleSystemScalingMode.Local;
        /// <summary>
        /// Only kept: m_Playing starts true whatever this holds, while in Unity a system with
        /// playOnAwake off stays stopped until Play is called.
        /// </summary>
        private bool m_MainPlayOnAwake = true;
        private bool m_EmissionEnabled = true;
        private MinMaxCurve m_EmissionRateOverTime = new MinMaxCurve(10f);
        private MinMaxCurve m_EmissionRateOverDistance = new MinMaxCurve(0f);
        /// <summary>
        /// This field and all below it are only kept and change no particle, while in Unity the
        /// shape, colour, size, velocity, noise, texture-sheet, rotation and velocity-limit modules
        /// each act on every live particle.
        /// </summary>
        private bool m_ShapeEnabled = true;
        private ParticleSystemShapeType m_ShapeShapeType = ParticleSystemShapeType.Cone;
        private float m_ShapeRadius = 1f;
        private float m_ShapeRadiusThickness = 1f;
        private float m_ShapeAngle = 25f;
        private Vector3 m_ShapeRotation = Vector3.zero;
        private Vector3 m_ShapePosition = Vector3.zero;
        private Vector3 m_ShapeScale = Vector3.one;
        private bool m_ColorOverLifetimeEnabled;
        private MinMaxGradient m_ColorOverLifetimeColor;
        private bool m_SizeOverLifetimeEnabled;
        private MinMaxCurve m_SizeOverLifetimeSize = new MinMaxCurve(1f);
        private bool m_VelocityOverLifetimeEnabled;
        private ParticleSystemSimulationSpace m_VelocityOverLifetimeSpace;
        private MinMaxCurve m_VelocityOverLifetimeX;
        private MinMaxCurve m_VelocityOverLifetimeY;
        private MinMaxCurve m_VelocityOverLifetimeZ;
        private bool m_NoiseEnabled;
        private MinMaxCurve m_NoiseStrength = new MinMaxCurve(1f);
        private float m_NoiseFrequency = 0.5f;
        private MinMaxCurve m_NoiseScrollSpeed;
        private ParticleSystemNoiseQuality m_NoiseQuality;
        private bool m_TextureSheetAnimationEnabled;
        private ParticleSystemAnimationMode m_TextureSheetAnimationMode;
        private int m_TextureSheetAnimationNumTilesX = 1;
        private int m_TextureSheetAnimationNumTilesY = 1;
        private ParticleSystemAnimationType m_TextureSheetAnimationAnimation;
        private MinMaxCurve m_TextureSheetAnimationFrameOverTime;
        private int m_TextureSheetAnimationCycleCount = 1;
        private bool m_RotationOverLifetimeEnabled;
        private MinMaxCurve m_RotationOverLifetimeZ;
        private bool m_LimitVelocityOverLifetimeEnabled;
        private MinMaxCurve m_LimitVelocityOverLifetimeLimit = new MinMaxCurve(1f);
        private float m_LimitVelocityOverLifetimeDampen = 0f;

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        public VelocityOverLifetimeModule velocityOverLifetime
        {
            get { return new VelocityOverLifetimeModule(this); }
        }

        public NoiseModule noise
        {
            get { return new NoiseModule(this); }
        }

        public TextureSheetAnimationModule textureSheetAnimation
        {
            get { return new TextureSheetAnimationModule(this); }
        }

        public RotationOverLifetimeModule rotationOverLifetime
        {
            get { return new RotationOverLifetimeModule(this); }
        }

        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime
        {
            get { return new LimitVelocityOverLifetimeModule(this); }
        }


        /// <summary>
        /// True while emission runs or a modelled particle is still alive. Example: rate 10,
        /// lifetime 5, no loop, duration 5, played at 0: at time 7 emission ended at 5, but the 30
        /// particles from times 2 to 5 are alive, so it plays; at 10 none are left and it does not.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                float now = Time.time;
                return (m_Playing && now < EmissionEnd(now)) || AliveCount(now) > 0;
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                if (!system.m_Playing || !system.m_Emitting)
                {
                    system.m_Playing = true;
                    system.m_Emitting = true;
                    system.m_PlayTime = Time.time;
                }
            }
        }

        /// <summary>
        /// Both arguments are required here, while in Unity they default to true and StopEmitting.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                if (system.m_Playing && system.m_Emitting)
                {
                    system.m_Emitting = false;
                    system.m_StopTime = Time.time;
                }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.m_Playing = false;
                    system.ClearNow();
                }
            }
        }

        /// <summary>
        /// The argument is required here, while in Unity it defaults to true.
        /// </summary>
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.ClearNow();
            }
        }

        /// <summary>
        /// The whole batch lives the largest start lifetime, where Unity gives each particle its
        /// own lifetime picked between the two ends.
        /// </summary>
        public void Emit(int count)
        {
            AddEmitted(count, m_MainStartLifetime.constantMax);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            AddEmitted(count, emitParams.HasLifetime ? emitParams.startLifetime : m_MainStartLifetime.constantMax);
        }

        private void AddEmitted(int count, float lifetime)
        {
            if (count > 0)
            {
                m_Emitted.Add(new Vector3(Time.time, count, lifetime));
            }
        }

        private void ClearNow()
        {
            m_ClearTime = Time.time;
            m_Emitted.Clear();
        }

        private List<ParticleSystem> Targets(bool withChildren)
        {
            List<ParticleSystem> result = new List<ParticleSystem> { this };
            if (withChildren && gameObject != null)
            {
                foreach (ParticleSystem child in gameObject.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (child != this)
                    {
                        result.Add(child);
                    }
                }
            }
            return result;
        }

        // The time emission ends: when it was stopped, or after one duration for a system that does not loop.
        private float EmissionEnd(float now)
        {
            float end = m_Emitting ? float.PositiveInfinity : m_StopTime;
            if (!m_MainLoop)
            {
                end = Mathf.Min(end, m_PlayTime + m_MainDuration);
            }
            return end;
        }

        private int AliveCount(float now)
        {
            float life = m_MainStartLifetime.constantMax;
            float count = 0f;
            if (m_Playing && m_EmissionEnabled)
            {
                // Steady emission counts from the latest of play, one lifetime ago and the last
                // clear, up to now or the emission end. Example: rate 10, lifetime 5, played at 0,
                // looping and still emitting, now 12: start is 7 and end is 12, so 10 x 5 = 50
                // particles.
                float end = Mathf.Min(EmissionEnd(now), now);
                float start = Mathf.Max(Mathf.Max(m_PlayTime, now - life), m_ClearTime);
                if (end > start)
                {
                    count += m_EmissionRateOverTime.constantMax * (end - start);
                }
                float cycle = Mathf.Max(0.0001f, m_MainDuration);
                // Loop cycles that may still hold live burst particles. Example: duration 5,
                // lifetime 5, played at 0, now 12: first is floor(7/5) = 1 and last is floor(12/5)
                // = 2, so a burst at time 0 fires at 5 and at 10, and only the one at 10 is within
                // the lifetime. A system that does not loop tests cycle 0 only.
                int first = m_MainLoop ? Mathf.Max(0, Mathf.FloorToInt((now - life - m_PlayTime) / cycle)) : 0;
                int last = m_MainLoop ? Mathf.FloorToInt((end - m_PlayTime) / cycle) : 0;
                for (int k = first; k <= last; k++)
                {
                    foreach (Burst burst in m_Bursts)
                    {
                        float at = m_PlayTime + k * cycle + burst.time;
                        if (at <= end && at >= m_ClearTime && now - at < life)
                        {
                            count += burst.count;
                        }
                    }
                }
            }
            // Explicit batches count even when the system is stopped or emission is off; only a
            // clear after them or the end of their own lifetime drops them.
            foreach (Vector3 batch in m_Emitted)
            {
                if (batch.x >= m_ClearTime && now - batch.x < batch.z)
                {
                    count += batch.y;
                }
            }
            return Mathf.Min((int)count, m_MainMaxParticles);
        }

        /// <summary>
        /// Immutable here, with no mode and no curve evaluation, while Unity's MinMaxCurve lets
        /// mode, constant, constantMin, constantMax, curve and curveMultiplier be read and set.
        /// </summary>
        public struct MinMaxCurve
        {
            private readonly float m_Min;
            private readonly float m_Max;
            private readonly float m_Multiplier;
            private readonly AnimationCurve m_Curve;

            public MinMaxCurve(float constant)
            {
                m_Min = constant;
                m_Max = constant;
                m_Multiplier = 1f;
                m_Curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Min = min;
                m_Max = max;
                m_Multiplier = 1f;
                m_Curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Min = multiplier;
                m_Max = multiplier;
                m_Multiplier = multiplier;
                m_Curve = curve;
            }

            // The largest value the curve gives (for a curve: its multiplier).
            public float constantMax
            {
                get { return Mathf.Max(m_Min, m_Max); }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>
        /// Immutable here, with nothing to read back, while Unity's MinMaxGradient exposes mode,
        /// color, colorMin, colorMax and gradient.
        /// </summary>
        public struct MinMaxGradient
        {
            private readonly Color m_Min;
            private readonly Color m_Max;
            private readonly Gradient m_Gradient;

            public MinMaxGradient(Color color)
            {
                m_Min = color;
                m_Max = color;
                m_Gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Min = min;
                m_Max = max;
                m_Gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_Min = default(Color);
                m_Max = default(Color);
                m_Gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        /// <summary>
        /// Fires its count once in each loop cycle; Unity's Burst also has a cycle count, a repeat
        /// interval and a probability, and its count is a MinMaxCurve.
        /// </summary>
        public struct Burst
        {
            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }

            public float time { get; }
            public short count { get; }
        }

        /// <summary>
        /// Emit uses only startLifetime from these; the other values are kept and ignored, while
        /// Unity applies each value that was set to the emitted particles.
        /// </summary>
        public struct EmitParams
        {
            private float m_StartLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool HasLifetime { get; private set; }

            public float startLifetime
            {
                get { return m_StartLifetime; }
                set
                {
                    m_StartLifetime = value;
                    HasLifetime = true;
                }
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            public MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool loop
            {
                get { return m_System.m_MainLoop; }
                set { m_System.m_MainLoop = value; }
            }

            public float duration
            {
                get { return m_System.m_MainDuration; }
                set { m_System.m_MainDuration = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return m_System.m_MainStartLifetime; }
                set { m_System.m_MainStartLifetime = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return m_System.m_MainStartSpeed; }
                set { m_System.m_MainStartSpeed = value; }
            }

            public MinMaxCurve startSize
            {
                get { return m_System.m_MainStartSize; }
                set { m_System.m_MainStartSize = value; }
            }

            public MinMaxGradient startColor
            {
                get { return m_System.m_MainStartColor; }
                set { m_System.m_MainStartColor = value; }
            }

            public MinMaxCurve startRotation
            {
                get { return m_System.m_MainStartRotation; }
                set { m_System.m_MainStartRotation = value; }
            }

            public MinMaxCurve gravityModifier
            {
                get { return m_System.m_MainGravityModifier; }
                set { m_System.m_MainGravityModifier = value; }
            }

            public int maxParticles
            {
                get { return m_System.m_MainMaxParticles; }
                set { m_System.m_MainMaxParticles = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return m_System.m_MainSimulationSpace; }
                set { m_System.m_MainSimulationSpace = value; }
            }

            public ParticleSystemScalingMode scalingMode
            {
                get { return m_System.m_MainScalingMode; }
                set { m_System.m_MainScalingMode = value; }
            }

            public bool playOnAwake
            {
                get { return m_System.m_MainPlayOnAwake; }
                set { m_System.m_MainPlayOnAwake = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            public EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_EmissionEnabled; }
                set { m_System.m_EmissionEnabled = value; }
            }

            public MinMaxCurve rateOverTime
            {
                get { return m_System.m_EmissionRateOverTime; }
                set { m_System.m_EmissionRateOverTime = value; }
            }

            public MinMaxCurve rateOverDistance
            {
                get { return m_System.m_EmissionRateOverDistance; }
                set { m_System.m_EmissionRateOverDistance = value; }
            }

            public void SetBursts(Burst[] bursts)
            {
                m_System.m_Bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            public ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_ShapeEnabled; }
                set { m_System.m_ShapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return m_System.m_ShapeShapeType; }
                set { m_System.m_ShapeShapeType = value; }
            }

            public float radius
            {
                get { return m_System.m_ShapeRadius; }
                set { m_System.m_ShapeRadius = value; }
            }

            public float radiusThickness
            {
                get { return m_System.m_ShapeRadiusThickness; }
                set { m_System.m_ShapeRadiusThickness = value; }
            }

            public float angle
            {
                get { return m_System.m_ShapeAngle; }
                set { m_System.m_ShapeAngle = value; }
            }

            public Vector3 rotation
            {
                get { return m_System.m_ShapeRotation; }
                set { m_System.m_ShapeRotation = value; }
            }

            public Vector3 position
            {
                get { return m_System.m_ShapePosition; }
                set { m_System.m_ShapePosition = value; }
            }

            public Vector3 scale
            {
                get { return m_System.m_ShapeScale; }
                set { m_System.m_ShapeScale = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            public ColorOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_ColorOverLifetimeEnabled; }
                set { m_System.m_ColorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return m_System.m_ColorOverLifetimeColor; }
                set { m_System.m_ColorOverLifetimeColor = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            public SizeOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_SizeOverLifetimeEnabled; }
                set { m_System.m_SizeOverLifetimeEnabled = value; }
            }

            public MinMaxCurve size
            {
                get { return m_System.m_SizeOverLifetimeSize; }
                set { m_System.m_SizeOverLifetimeSize = value; }
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            public VelocityOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_VelocityOverLifetimeEnabled; }
                set { m_System.m_VelocityOverLifetimeEnabled = value; }
            }

            public ParticleSystemSimulationSpace space
            {
                get { return m_System.m_VelocityOverLifetimeSpace; }
                set { m_System.m_VelocityOverLifetimeSpace = value; }
            }

            public MinMaxCurve x
            {
                get { return m_System.m_VelocityOverLifetimeX; }
                set { m_System.m_VelocityOverLifetimeX = value; }
            }

            public MinMaxCurve y
            {
                get { return m_System.m_VelocityOverLifetimeY; }
                set { m_System.m_VelocityOverLifetimeY = value; }
            }

            public MinMaxCurve z
            {
                get { return m_System.m_VelocityOverLifetimeZ; }
                set { m_System.m_VelocityOverLifetimeZ = value; }
            }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_System;

            public NoiseModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_NoiseEnabled; }
                set { m_System.m_NoiseEnabled = value; }
            }

            public MinMaxCurve strength
            {
                get { return m_System.m_NoiseStrength; }
                set { m_System.m_NoiseStrength = value; }
            }

            public float frequency
            {
                get { return m_System.m_NoiseFrequency; }
                set { m_System.m_NoiseFrequency = value; }
            }

            public MinMaxCurve scrollSpeed
            {
                get { return m_System.m_NoiseScrollSpeed; }
                set { m_System.m_NoiseScrollSpeed = value; }
            }

            public ParticleSystemNoiseQuality quality
            {
                get { return m_System.m_NoiseQuality; }
                set { m_System.m_NoiseQuality = value; }
            }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_System;

            public TextureSheetAnimationModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_TextureSheetAnimationEnabled; }
                set { m_System.m_TextureSheetAnimationEnabled = value; }
            }

            public ParticleSystemAnimationMode mode
            {
                get { return m_System.m_TextureSheetAnimationMode; }
                set { m_System.m_TextureSheetAnimationMode = value; }
            }

            public int numTilesX
            {
                get { return m_System.m_TextureSheetAnimationNumTilesX; }
                set { m_System.m_TextureSheetAnimationNumTilesX = value; }
            }

            public int numTilesY
            {
                get { return m_System.m_TextureSheetAnimationNumTilesY; }
                set { m_System.m_TextureSheetAnimationNumTilesY = value; }
            }

            public ParticleSystemAnimationType animation
            {
                get { return m_System.m_TextureSheetAnimationAnimation; }
                set { m_System.m_TextureSheetAnimationAnimation = value; }
            }

            public MinMaxCurve frameOverTime
            {
                get { return m_System.m_TextureSheetAnimationFrameOverTime; }
                set { m_System.m_TextureSheetAnimationFrameOverTime = value; }
            }

            public int cycleCount
            {
                get { return m_System.m_TextureSheetAnimationCycleCount; }
                set { m_System.m_TextureSheetAnimationCycleCount = value; }
            }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            public RotationOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_RotationOverLifetimeEnabled; }
                set { m_System.m_RotationOverLifetimeEnabled = value; }
            }

            public MinMaxCurve z
            {
                get { return m_System.m_RotationOverLifetimeZ; }
                set { m_System.m_RotationOverLifetimeZ = value; }
            }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            public LimitVelocityOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get { return m_System.m_LimitVelocityOverLifetimeEnabled; }
                set { m_System.m_LimitVelocityOverLifetimeEnabled = value; }
            }

            public MinMaxCurve limit
            {
                get { return m_System.m_LimitVelocityOverLifetimeLimit; }
                set { m_System.m_LimitVelocityOverLifetimeLimit = value; }
            }

            public float dampen
            {
                get { return m_System.m_LimitVelocityOverLifetimeDampen; }
                set { m_System.m_LimitVelocityOverLifetimeDampen = value; }
            }
        }
    }
}
