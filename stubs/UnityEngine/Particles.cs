// Stand-in for UnityEngine's particle system: ParticleSystem with its module structs, MinMaxCurve/MinMaxGradient,
// bursts and EmitParams, ParticleSystemRenderer, and the Gradient/AnimationCurve types they take. Nothing reads a
// particle back, so settings are accepted and not kept, and Play, Stop, Simulate and Emit do nothing.
namespace UnityEngine
{
    public class AnimationCurve
    {
        /// <summary>
        /// Gives an empty curve and ignores its arguments, unlike Unity, where EaseInOut builds a
        /// two-key curve that eases from valueStart at timeStart to valueEnd at timeEnd.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public enum ParticleSystemRenderMode { Mesh = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCollisionQuality { High = 0 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { set { } }
        public Mesh mesh { set { } }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Behaviour
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { }
            public MinMaxCurve(float min, float max) { }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }
            public static implicit operator MinMaxCurve(float constant) => default;
        }

        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Color color) => default;
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }

        public struct Burst
        {
            public Burst(float _time, short _count) { }
        }

        public struct EmitParams
        {
            public Vector3 position { set { } }
            public Vector3 velocity { set { } }
            public float startSize { set { } }
        }

        public struct MainModule
        {
            public bool loop { set { } }
            public bool playOnAwake { set { } }
            public MinMaxCurve startLifetime { set { } }
            public MinMaxCurve startSpeed { set { } }
            public MinMaxCurve startSize { set { } }
            public MinMaxCurve startRotation { set { } }
            public bool startRotation3D { set { } }
            public MinMaxGradient startColor { set { } }
            public MinMaxCurve gravityModifier { set { } }
            public int maxParticles { set { } }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
        }
        public struct EmissionModule
        {
            public bool enabled { set { } }
            public MinMaxCurve rateOverTime { set { } }
            public void SetBursts(Burst[] bursts) { }
        }
        public struct ShapeModule
        {
            public bool enabled { set { } }
            public ParticleSystemShapeType shapeType { set { } }
            public float radius { set { } }
        }
        public struct ColorOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxGradient color { set { } }
        }
        public struct SizeOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxCurve size { set { } }
        }
        public struct RotationOverLifetimeModule
        {
            public bool enabled { set { } }
            public bool separateAxes { set { } }
            public MinMaxCurve x { set { } }
            public MinMaxCurve y { set { } }
            public MinMaxCurve z { set { } }
        }
        public struct CollisionModule
        {
            public bool enabled { set { } }
            public ParticleSystemCollisionType type { set { } }
            public LayerMask collidesWith { set { } }
            public ParticleSystemCollisionQuality quality { set { } }
            public MinMaxCurve bounce { set { } }
            public MinMaxCurve dampen { set { } }
            public MinMaxCurve lifetimeLoss { set { } }
        }

        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public SizeOverLifetimeModule sizeOverLifetime => default;
        public RotationOverLifetimeModule rotationOverLifetime => default;
        public CollisionModule collision => default;

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
        public void Simulate(float t, bool withChildren, bool restart) { }
        public void Emit(EmitParams emitParams, int count) { }
    }
}
