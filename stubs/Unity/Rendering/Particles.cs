// Part of the Unity engine stand-in: ParticleSystem with the modules the game sets up, its renderer and
// collision events. Plain: the modules keep their settings (as in Unity, a module is a handle that writes
// through to its system), nothing is simulated or drawn, so no particle ever collides.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every setting lives as an internal field on ParticleSystem and starts at Unity's default
    /// value. Each module struct carries only a reference to its system, so a module copy taken
    /// once still sees changes made through any other copy. Play, Stop, Emit and GetCollisionEvents
    /// read and write none of these fields.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemShapeType { Cone = 4 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Unlike Unity's MinMaxCurve, which exposes its mode, constant, constantMin, constantMax
        /// and curve, this one only holds what its constructor was given. Nothing here can read
        /// those values back.
        /// </summary>
        [Serializable]
        public struct MinMaxCurve
        {
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_Curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { m_Min = min; m_Max = max; m_Multiplier = 1f; m_Curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m_Min = m_Max = 0f; m_Multiplier = multiplier; m_Curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Color m_Min, m_Max;
            Gradient m_Gradient;

            public MinMaxGradient(Color min, Color max) { m_Min = min; m_Max = max; m_Gradient = null; }
            /// <summary>
            /// This constructor is private here and can only be reached through the implicit
            /// conversion from Gradient. In Unity the Gradient constructor is public, and the
            /// struct also exposes its mode and colours.
            /// </summary>
            MinMaxGradient(Gradient gradient) { m_Min = m_Max = Color.white; m_Gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // The modules' settings, kept on the system (copied by Instantiate like any engine field).
        internal bool m_Loop = true, m_PlayOnAwake = true;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_GravityModifier = 0f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = 10f;
        internal bool m_ShapeEnabled = true;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_ShapeRadius = 1f;
        internal bool m_CollisionEnabled, m_SendCollisionMessages;
        internal ParticleSystemCollisionType m_CollisionType;
        internal ParticleSystemCollisionMode m_CollisionMode;
        internal ParticleSystemCollisionQuality m_CollisionQuality;
        internal int m_CollidesWith = -1;
        internal MinMaxCurve m_Dampen = 0f, m_Bounce = 1f, m_LifetimeLoss = 0f;
        internal float m_RadiusScale = 1f;
        internal bool m_SheetEnabled;
        internal ParticleSystemAnimationMode m_SheetMode;
        internal ParticleSystemAnimationType m_SheetAnimation;
        internal int m_TilesX = 1, m_TilesY = 1;
        internal MinMaxCurve m_FrameOverTime;
        internal float m_CycleCount = 1f;
        internal bool m_LimitEnabled, m_MultiplyDragBySize = true;
        internal MinMaxCurve m_Drag;
        internal bool m_ColorEnabled;
        internal MinMaxGradient m_ColorOverLifetime = Color.white;
        internal bool m_SizeEnabled;
        internal MinMaxCurve m_SizeOverLifetime = 1f;
        internal bool m_NoiseEnabled;
        internal MinMaxCurve m_NoiseStrength = 1f;
        internal float m_NoiseFrequency = 0.5f;

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public CollisionModule collision => new CollisionModule { s = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { s = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };

        /// <summary>Nothing is simulated, so playing, stopping and emitting change nothing visible.</summary>
        public void Play() { }
        /// <summary>
        /// Both arguments are required here. Unity's Stop defaults them, to stopping the children
        /// too and to StopEmitting, a behaviour this enum lacks.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }

        public struct CollisionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_CollisionEnabled; set => s.m_CollisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.m_CollisionType; set => s.m_CollisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.m_CollisionMode; set => s.m_CollisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_CollisionQuality; set => s.m_CollisionQuality = value; }
            public int collidesWith { get => s.m_CollidesWith; set => s.m_CollidesWith = value; }
            public MinMaxCurve dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve bounce { get => s.m_Bounce; set => s.m_Bounce = value; }
            public MinMaxCurve lifetimeLoss { get => s.m_LifetimeLoss; set => s.m_LifetimeLoss = value; }
            public float radiusScale { get => s.m_RadiusScale; set => s.m_RadiusScale = value; }
            public bool sendCollisionMessages { get => s.m_SendCollisionMessages; set => s.m_SendCollisionMessages = value; }
        }

        public struct TextureSheetAnimationModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_SheetEnabled; set => s.m_SheetEnabled = value; }
            public ParticleSystemAnimationMode mode { get => s.m_SheetMode; set => s.m_SheetMode = value; }
            public ParticleSystemAnimationType animation { get => s.m_SheetAnimation; set => s.m_SheetAnimation = value; }
            public int numTilesX { get => s.m_TilesX; set => s.m_TilesX = value; }
            public int numTilesY { get => s.m_TilesY; set => s.m_TilesY = value; }
            public MinMaxCurve frameOverTime { get => s.m_FrameOverTime; set => s.m_FrameOverTime = value; }
            public float cycleCount { get => s.m_CycleCount; set => s.m_CycleCount = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_LimitEnabled; set => s.m_LimitEnabled = value; }
            public MinMaxCurve drag { get => s.m_Drag; set => s.m_Drag = value; }
            public bool multiplyDragByParticleSize { get => s.m_MultiplyDragBySize; set => s.m_MultiplyDragBySize = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_ColorEnabled; set => s.m_ColorEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_SizeEnabled; set => s.m_SizeEnabled = value; }
            public MinMaxCurve size { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.m_NoiseEnabled; set => s.m_NoiseEnabled = value; }
            public MinMaxCurve strength { get => s.m_NoiseStrength; set => s.m_NoiseStrength = value; }
            public float frequency { get => s.m_NoiseFrequency; set => s.m_NoiseFrequency = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    /// <summary>
    /// The three properties are never assigned, so any instance reads as zero vectors. Unity fills
    /// them from a simulated hit.
    /// </summary>
    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; }
        public Vector3 normal { get; }
        public Vector3 velocity { get; }
    }

    public static class ParticlePhysicsExtensions
    {
        /// <summary>No particle is simulated, so none has collided: the list is emptied and 0 returned.</summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
    }
}
