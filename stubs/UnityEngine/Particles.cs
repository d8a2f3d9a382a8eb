// Stand-in for UnityEngine's particle system: ParticleSystem with its module structs (which write through to the
// system, as in Unity), MinMaxCurve/MinMaxGradient, bursts and EmitParams, ParticleSystemRenderer, and the
// Gradient/AnimationCurve value types they use. Particles are plain data: emitted from the shape or EmitParams,
// then aged and moved each frame by EngineUpdate (gravity, rotation, world collision); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }

        /// <summary>Flat tangents at both ends: a smooth S from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        /// <summary>Cubic Hermite between the surrounding keys; clamped to the end keys outside their range.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (keys[i + 1].time < time) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time, s = (time - a.time) / dt;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || alphaKeys == null) throw new ArgumentNullException(colorKeys == null ? nameof(colorKeys) : nameof(alphaKeys));
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }

        /// <summary>Colour and alpha each interpolated linearly between their keys, clamped at the ends.</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0)
            {
                int i = Segment(colorKeys.Select(k => k.time).ToArray(), time, out float u);
                c = i + 1 < colorKeys.Length ? Lerp(colorKeys[i].color, colorKeys[i + 1].color, u) : colorKeys[i].color;
            }
            if (alphaKeys.Length > 0)
            {
                int i = Segment(alphaKeys.Select(k => k.time).ToArray(), time, out float u);
                a = i + 1 < alphaKeys.Length ? Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha, u) : alphaKeys[i].alpha;
            }
            c.a = a;
            return c;
        }
        static Color Lerp(Color x, Color y, float u) => x + (y - x) * u;
        static int Segment(float[] times, float t, out float u)
        {
            u = 0f;
            if (t <= times[0]) return 0;
            if (t >= times[times.Length - 1]) return times.Length - 1;
            int i = 0;
            while (times[i + 1] < t) i++;
            float span = times[i + 1] - times[i];
            u = span > 0f ? (t - times[i]) / span : 1f;
            return i;
        }
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }

        internal override Bounds WorldBounds()
        {
            ParticleSystem system = GetComponent<ParticleSystem>();
            if (!system || system.particles.Count == 0) return base.WorldBounds();
            Bounds? b = null;
            foreach (ParticleSystem.Particle p in system.particles)
            {
                var one = new Bounds(system.ToWorld(p.position), Vector3.one * p.startSize);
                if (b == null) b = one; else { Bounds all = b.Value; all.Encapsulate(one); b = all; }
            }
            return b.Value;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Behaviour
    {
        // ---- value types ----
        [Serializable]
        public struct MinMaxCurve
        {
            enum Mode { Constant, TwoConstants, Curve }
            Mode mode;
            float min, max, multiplier;
            AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = Mode.Constant; min = max = constant; multiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = Mode.TwoConstants; this.min = min; this.max = max; multiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = Mode.Curve; min = max = 0f; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>time is the normalised age (0..1); lerp picks between two constants.</summary>
            internal float Evaluate(float time, float lerp) =>
                mode == Mode.Constant ? max : mode == Mode.TwoConstants ? Mathf.Lerp(min, max, lerp) : multiplier * (curve?.Evaluate(time) ?? 0f);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            Color color;
            Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            internal Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : color;
        }

        [Serializable]
        public struct Burst
        {
            internal float time;
            internal MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct EmitParams
        {
            Vector3 pos, vel; float size; bool hasPos, hasVel, hasSize;
            public Vector3 position { get => pos; set { pos = value; hasPos = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVel = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            internal bool HasPosition => hasPos; internal bool HasVelocity => hasVel; internal bool HasSize => hasSize;
        }

        /// <summary>A live particle, in the system's simulation space (rotation3D in degrees, as in Unity).</summary>
        internal struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Vector3 rotation3D { get; set; }
            internal Vector3 angularVelocity;    // radians per second
            internal float random;               // per-particle lerp factor for random-between-constants
        }

        // ---- stored settings (what the modules read and write) ----
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public bool startRotation3D;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
            public bool colorEnabled;
            public MinMaxGradient color = new Gradient();
            public bool sizeEnabled;
            public MinMaxCurve size = 1f;
            public bool rotationEnabled, separateAxes;
            public MinMaxCurve rotationX = 0f, rotationY = 0f, rotationZ = Mathf.PI / 4f;
            public bool collisionEnabled;
            public ParticleSystemCollisionType collisionType = ParticleSystemCollisionType.Planes;
            public LayerMask collidesWith = -1;
            public ParticleSystemCollisionQuality quality = ParticleSystemCollisionQuality.High;
            public MinMaxCurve bounce = 1f, dampen = 0f, lifetimeLoss = 0f;
        }

        // ---- modules: views onto the system's settings ----
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.settings.loop; set => s.settings.loop = value; }
            public bool playOnAwake { get => s.settings.playOnAwake; set => s.settings.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.settings.startLifetime; set => s.settings.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.settings.startSpeed; set => s.settings.startSpeed = value; }
            public MinMaxCurve startSize { get => s.settings.startSize; set => s.settings.startSize = value; }
            public MinMaxCurve startRotation { get => s.settings.startRotation; set => s.settings.startRotation = value; }
            public bool startRotation3D { get => s.settings.startRotation3D; set => s.settings.startRotation3D = value; }
            public MinMaxGradient startColor { get => s.settings.startColor; set => s.settings.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.settings.gravityModifier; set => s.settings.gravityModifier = value; }
            public int maxParticles { get => s.settings.maxParticles; set => s.settings.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.settings.simulationSpace; set => s.settings.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.emissionEnabled; set => s.settings.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.settings.rateOverTime; set => s.settings.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.settings.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.shapeEnabled; set => s.settings.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.settings.shapeType; set => s.settings.shapeType = value; }
            public float radius { get => s.settings.radius; set => s.settings.radius = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.colorEnabled; set => s.settings.colorEnabled = value; }
            public MinMaxGradient color { get => s.settings.color; set => s.settings.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.sizeEnabled; set => s.settings.sizeEnabled = value; }
            public MinMaxCurve size { get => s.settings.size; set => s.settings.size = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.rotationEnabled; set => s.settings.rotationEnabled = value; }
            public bool separateAxes { get => s.settings.separateAxes; set => s.settings.separateAxes = value; }
            public MinMaxCurve x { get => s.settings.rotationX; set => s.settings.rotationX = value; }
            public MinMaxCurve y { get => s.settings.rotationY; set => s.settings.rotationY = value; }
            public MinMaxCurve z { get => s.settings.rotationZ; set => s.settings.rotationZ = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.settings.collisionEnabled; set => s.settings.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.settings.collisionType; set => s.settings.collisionType = value; }
            public LayerMask collidesWith { get => s.settings.collidesWith; set => s.settings.collidesWith = value; }
            public ParticleSystemCollisionQuality quality { get => s.settings.quality; set => s.settings.quality = value; }
            public MinMaxCurve bounce { get => s.settings.bounce; set => s.settings.bounce = value; }
            public MinMaxCurve dampen { get => s.settings.dampen; set => s.settings.dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.settings.lifetimeLoss; set => s.settings.lifetimeLoss = value; }
        }

        // ---- state ----
        const float Gravity = 9.81f;
        static int seeds;
        internal Settings settings = new Settings();
        [NonSerialized] internal List<Particle> particles = new List<Particle>();
        [NonSerialized] System.Random rng = new System.Random(++seeds);
        [NonSerialized] bool playing, emitting, paused;
        [NonSerialized] float time, emitDebt;
        [NonSerialized] readonly RaycastHit[] hits = new RaycastHit[16];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying => playing && !paused;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (!p.playing) { p.time = 0f; p.emitDebt = 0f; }
                p.playing = p.emitting = true; p.paused = false;
            }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.playing = p.emitting = false; p.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particles.Clear();
            }
        }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.particles.Clear(); }

        /// <summary>Fast-forwards t seconds (from the start when restart), then leaves the system paused, as Unity does.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                if (restart) { p.particles.Clear(); p.playing = p.emitting = false; }
                if (!p.playing) { p.Play(false); }
                p.paused = false;
                const float step = 1f / 50f;
                for (float done = 0f; done < t - 1e-6f; done += step) p.Step(Math.Min(step, t - done));
                p.paused = true;
            }
        }

        public void Emit(int count) { for (int i = 0; i < count; i++) EmitOne(default); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) EmitOne(emitParams); }

        internal override void Message(string message)
        {
            if (message == "Awake" && settings.playOnAwake) Play(false);
        }
        internal override void EngineUpdate(float dt) { if (!paused) Step(dt); }

        // ---- simulation ----
        float Random01() => (float)rng.NextDouble();
        Vector3 InUnitSphere()
        {
            while (true)
            {
                var p = new Vector3(Random01() * 2f - 1f, Random01() * 2f - 1f, Random01() * 2f - 1f);
                if (p.sqrMagnitude <= 1f) return p;
            }
        }
        bool World => settings.simulationSpace == ParticleSystemSimulationSpace.World;
        internal Vector3 ToWorld(Vector3 p) => World ? p : transform.TransformPoint(p);

        void EmitOne(EmitParams e)
        {
            Settings s = settings;
            if (particles.Count >= s.maxParticles) return;
            float r = Random01(), t = s.duration > 0f ? (time % s.duration) / s.duration : 0f;
            // Position and direction from the shape, in the system's local space.
            Vector3 local = Vector3.zero, direction = Vector3.forward;
            if (s.shapeEnabled)
            {
                if (s.shapeType == ParticleSystemShapeType.Sphere)
                {
                    Vector3 p = InUnitSphere();
                    local = p * s.radius;
                    direction = p.sqrMagnitude > 1e-8f ? p.normalized : Vector3.up;
                }
                else
                {
                    float a = Random01() * Mathf.PI * 2f, d = Mathf.Sqrt(Random01());
                    var disc = new Vector3(Mathf.Cos(a) * d, Mathf.Sin(a) * d, 0f);
                    local = disc * s.radius;
                    direction = (Vector3.forward + disc * Mathf.Tan(s.angle * Mathf.Deg2Rad)).normalized;
                }
            }
            Vector3 velocity = direction * s.startSpeed.Evaluate(t, Random01());
            Vector3 position = World ? transform.TransformPoint(local) : local;
            if (World) velocity = transform.TransformDirection(velocity);
            float lifetime = s.startLifetime.Evaluate(t, Random01());
            var particle = new Particle
            {
                position = e.HasPosition ? e.position : position,
                velocity = e.HasVelocity ? e.velocity : velocity,
                startSize = e.HasSize ? e.startSize : s.startSize.Evaluate(t, Random01()),
                startColor = s.startColor.Evaluate(Random01()),
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                rotation3D = new Vector3(0f, 0f, s.startRotation.Evaluate(t, Random01()) * Mathf.Rad2Deg),
                random = r,
            };
            if (s.rotationEnabled)
                particle.angularVelocity = s.separateAxes
                    ? new Vector3(s.rotationX.Evaluate(0f, r), s.rotationY.Evaluate(0f, r), s.rotationZ.Evaluate(0f, r))
                    : new Vector3(0f, 0f, s.rotationZ.Evaluate(0f, r));
            if (lifetime > 0f) particles.Add(particle);
        }

        void Step(float dt)
        {
            Settings s = settings;
            if (playing && emitting)
            {
                float before = time;
                time += dt;
                if (s.emissionEnabled)
                {
                    float t = s.duration > 0f ? (before % s.duration) / s.duration : 0f;
                    // Bursts fire when the cycle time passes them (a burst at 0 fires on the first frame of each cycle).
                    float inCycle = s.duration > 0f ? before % s.duration : before;
                    foreach (Burst burst in s.bursts)
                        if (burst.time >= inCycle && burst.time < inCycle + dt || s.loop && s.duration > 0f && burst.time < inCycle + dt - s.duration)
                            Emit(Mathf.RoundToInt(burst.count.Evaluate(t, Random01())));
                    emitDebt += s.rateOverTime.Evaluate(t, Random01()) * dt;
                    int whole = (int)emitDebt;
                    emitDebt -= whole;
                    Emit(whole);
                }
                if (!s.loop && time >= s.duration) emitting = false;
            }
            Vector3 gravity = Vector3.down * (Gravity * s.gravityModifier.Evaluate(0f, 0.5f));
            if (!World) gravity = transform.InverseTransformDirection(gravity);
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { particles.RemoveAt(i); continue; }
                Vector3 from = p.position;
                p.velocity += gravity * dt;
                p.position += p.velocity * dt;
                if (s.rotationEnabled) p.rotation3D += p.angularVelocity * (dt * Mathf.Rad2Deg);
                if (s.collisionEnabled && s.collisionType == ParticleSystemCollisionType.World && Collide(ref p, from) && p.remainingLifetime <= 0f)
                { particles.RemoveAt(i); continue; }
                particles[i] = p;
            }
            // A non-looping system stops playing once its duration is over and its last particle has died.
            if (playing && !emitting && !s.loop && particles.Count == 0 && time >= s.duration) playing = false;
        }

        /// <summary>Casts the particle's step against world colliders; on a hit it bounces (bounce keeps that share of
        /// the normal speed, dampen removes that share of the speed) and loses lifetimeLoss of its start lifetime.</summary>
        bool Collide(ref Particle p, Vector3 from)
        {
            Vector3 a = ToWorld(from), b = ToWorld(p.position), step = b - a;
            float distance = step.magnitude;
            if (distance < 1e-6f) return false;
            int count = Physics.RaycastNonAlloc(a, step / distance, hits, distance, settings.collidesWith, QueryTriggerInteraction.Ignore);
            if (count == 0) return false;
            RaycastHit hit = hits[0];
            for (int i = 1; i < count; i++) if (hits[i].distance < hit.distance) hit = hits[i];
            Vector3 velocity = World ? p.velocity : transform.TransformDirection(p.velocity);
            Vector3 normalPart = hit.normal * Vector3.Dot(velocity, hit.normal);
            float r = p.random;
            velocity = (velocity - normalPart - normalPart * settings.bounce.Evaluate(0f, r)) * (1f - settings.dampen.Evaluate(0f, r));
            Vector3 at = hit.point + hit.normal * 1e-3f;
            p.position = World ? at : transform.InverseTransformPoint(at);
            p.velocity = World ? velocity : transform.InverseTransformDirection(velocity);
            p.remainingLifetime -= settings.lifetimeLoss.Evaluate(0f, r) * p.startLifetime;
            return true;
        }
    }
}
