/*
 * Builds the helpers for two guardian attacks: a chest beam and a charging dash with a stomp. Each
 * frame, BeamEffects rebuilds one additive vertex-coloured mesh and four lights from the BeamRules
 * charge and power curves at clip time t. The charge classes keep the dash inside a turning
 * window, record which targets each damage kind has already struck, and briefly lift invincibility
 * for one follow-up hit on a knocked-down target. ChargeFx emits dust and rubble by hand.
 * ChargeMotion reads the dash animation from a binary file and appends it as clip 6.
 */
namespace LeylineGuardian
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    /// <summary>
    /// Draws the beam as one dynamic mesh under the model, rebuilt from scratch on every Apply
    /// call. Line, SoftLine, Glow and Ring take world-space points, so Apply must capture the
    /// inverse matrix before any of them run.
    /// </summary>
    internal sealed class BeamEffects
    {
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly MeshRenderer renderer;
        /// <summary>
        /// World-to-local matrix of root, captured at the start of each Apply, so that Vertex can
        /// store world points in the mesh's local space.
        /// </summary>
        private Matrix4x4 inverse;
        internal int VertexCount => mesh.vertexCount;
        internal bool Visible => renderer.enabled;
        private readonly Light[] lights = new Light[4];
        /// <summary>
        /// These lists are cleared and refilled on each rebuild rather than reallocated. The
        /// capacities only size the first allocation and do not cap the vertex count.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(12000);
        private readonly List<Color> colors = new List<Color>(12000);
        private readonly List<int> triangles = new List<int>(18000);
        /// <summary>
        /// The white texture leaves vertex colours alone to set tint and alpha under the additive
        /// shader. The lights are unshadowed: the first has range 8 and the others 6. Everything
        /// starts hidden until Apply sees a nonzero curve.
        /// </summary>
        internal BeamEffects(GuardianModel model)
        {
            root = new GameObject("Cataclysm chest beam");
            root.transform.SetParent(model.transform, false);
            mesh = new Mesh { name = "Fluid core discharge" };
            mesh.MarkDynamic();
            material = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            material.mainTexture = Texture2D.whiteTexture;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            for (int i = 0; i < lights.Length; i++)
            {
                GameObject lightObject = new GameObject("Core discharge light " + i);
                lightObject.transform.SetParent(root.transform, false);
                lights[i] = lightObject.AddComponent<Light>();
                lights[i].color = new Color(.65f, .23f, 1f);
                lights[i].range = i == 0 ? 8f : 6f;
                lights[i].shadows = LightShadows.None;
            }
            Hide();
        }
        /// <summary>
        /// Only valid after Apply has set inverse. Each vertex gets exactly one colour, which keeps
        /// vertices and colors the same length for SetColors.
        /// </summary>
        void Vertex(Vector3 v, Color color) { vertices.Add(inverse.MultiplyPoint3x4(v)); colors.Add(color); }
        /// <summary>
        /// Adds a flat quad whose total width is 2 × width, across the segment and perpendicular to
        /// normal. If a equals b, or normal is parallel to the segment, side is zero and the quad
        /// collapses to nothing.
        /// </summary>
        void Line(Vector3 a, Vector3 b, Vector3 normal, float width, Color color)
        {
            Vector3 side = Vector3.Cross(normal, b - a).normalized * width;
            int f = vertices.Count;
            Vertex(a - side, color); Vertex(a + side, color); Vertex(b + side, color); Vertex(b - side, color);
            triangles.Add(f); triangles.Add(f + 1); triangles.Add(f + 2); triangles.Add(f); triangles.Add(f + 2); triangles.Add(f + 3);
        }
        /// <summary>
        /// Lays a halo four times as wide at 14% of the alpha under a solid core line. With width
        /// .02 the halo spans .16 across and the core .04.
        /// </summary>
        void Glow(Vector3 a, Vector3 b, Vector3 normal, float width, Color color)
        {
            Color soft = color; soft.a *= .14f;
            SoftLine(a, b, normal, width * 4f, soft);
            Line(a, b, normal, width, color);
        }
        /// <summary>
        /// Builds two quads whose inner edge, on the segment itself, carries the full colour and
        /// whose outer edge has alpha 0. Under additive blending this gives a band that fades to
        /// nothing on both sides.
        /// </summary>
        void SoftLine(Vector3 a, Vector3 b, Vector3 normal, float width, Color color)
        {
            Vector3 side = Vector3.Cross(normal, b - a).normalized * width;
            Color clear = color; clear.a = 0f;
            int f = vertices.Count;
            Vertex(a - side, clear); Vertex(a, color); Vertex(b, color); Vertex(b - side, clear);
            Vertex(a, color); Vertex(a + side, clear); Vertex(b + side, clear); Vertex(b, color);
            for (int i = 0; i < 2; i++)
            {
                int f2 = f + i * 4;
                triangles.Add(f2); triangles.Add(f2 + 1); triangles.Add(f2 + 2); triangles.Add(f2); triangles.Add(f2 + 2); triangles.Add(f2 + 3);
            }
        }
        /// <summary>
        /// Draws an arc in the plane spanned by x and y, starting at angle start and sweeping span
        /// radians. A negative span runs the other way. Segment count is max(4, ceil(|span| × 12)).
        /// For span .4 that gives ceil(4.8) = 5 segments. A full 2π circle gives 76.
        /// </summary>
        void Ring(Vector3 at, Vector3 x, Vector3 y, float radius, float start, float span, float width, Color color)
        {
            Vector3 normal = Vector3.Cross(x, y);
            Vector3 previous = at + x * (Mathf.Cos(start) * radius) + y * (Mathf.Sin(start) * radius);
            int steps = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(span) * 12f));
            for (int step = 1; step <= steps; ++step)
            {
                float a = start + span * step / steps;
                Vector3 current = at + x * (Mathf.Cos(a) * radius) + y * (Mathf.Sin(a) * radius);
                Glow(previous, current, normal, width, color); previous = current;
            }
        }
        /// <summary>
        /// Builds the whole frame from t alone, so it holds no animation state between calls.
        /// Charge drives the muzzle effects and power drives the beam body. Below .001 on both,
        /// everything is hidden and the mesh is left untouched.
        /// </summary>
        internal void Apply(float t, BeamTrace ray, Vector3 up)
        {
            float charge = BeamRules.Charge(t);
            float power = BeamRules.Power(t);
            renderer.enabled = charge > .001f || power > .001f;
            if (!renderer.enabled) { Hide(); return; }
            inverse = root.transform.worldToLocalMatrix;
            vertices.Clear(); colors.Clear(); triangles.Clear();
            Vector3 at = ray.Start;
            Vector3 forward = ray.End - at;
            // A zero-length ray has no direction. In that case the beam falls back to pointing
            // against the hit normal.
            Vector3 dir = forward.normalized; if (dir.sqrMagnitude < .01f) dir = -ray.Normal;
            // Guards against up being parallel to the beam, such as a straight vertical shot,
            // where the cross product would vanish.
            Vector3 side = Vector3.Cross(up, dir).normalized; if (side.sqrMagnitude < .01f) side = Vector3.right;
            Vector3 normal = Vector3.Cross(dir, side).normalized;
            // The colour channels go above 1, so the additive shader can brighten past white.
            // Alpha carries the charge fade.
            Color violet = new Color(.65f, .15f, 1.8f, charge * .65f), white = new Color(2.2f, 1.35f, 3f, charge * .85f);
            // Ten short .4 rad arcs sit 36° apart on a ring of radius 1.03 to 1.10. Each has a
            // radial bead stroke and a tangential tick.
            for (int i = 0; i < 10; ++i)
            {
                float a = i * Mathf.PI * .2f;
                Ring(at, side, normal, 1.03f + .07f * charge, a + .05f, .4f, .019f, violet);
                Vector3 roll = side * Mathf.Cos(a) + normal * Mathf.Sin(a);
                Vector3 spin = -side * Mathf.Sin(a) + normal * Mathf.Cos(a);
                Vector3 bead = at + roll * 1.08f; Glow(bead - roll * .1f, bead + roll * .14f, dir, .018f, white);
                Glow(bead, bead + spin * .11f + roll * .08f, dir, .014f, white);
            }
            // Three arcs of 4.1 rad each turn in alternating directions at 1.4 rad per unit of t.
            // Their radius shrinks by up to 16% as charge reaches 1: the first goes from .48 to
            // about .403.
            for (int i = 0; i < 3; ++i) Ring(at + dir * (.06f + i * .1f), side, normal, (.48f + i * .19f) * (1f - .16f * charge), t * (i % 2 == 0 ? 1 : -1) * 1.4f + i, 4.1f, .017f, new Color(.95f, .28f, 2f, charge * .5f));
            // Inward spiralling streaks appear only until t 2.23, just after Fire. Each streak
            // cycles life from 0 to 1 at its own rate, and its radius falls to zero as life nears
            // 1. Alpha follows sin(life·π), so each streak fades in and out.
            if (t < 2.23f) for (int i = 0; i < 28; ++i)
            {
                float life = Mathf.Repeat(t * (.42f + i * .017f) + i * .371f, 1f);
                float ringPhase = i * 2.399f - life * 1.5f, radius = (2.4f + i % 4 * .27f) * (1f - life), lift = .18f + Mathf.Sin(life * Mathf.PI) * .4f;
                Vector3 center = at + side * (Mathf.Cos(ringPhase) * radius) + normal * (Mathf.Sin(ringPhase) * radius * .75f) + dir * lift;
                Vector3 tail = at + side * (Mathf.Cos(ringPhase + .16f) * (radius + .18f)) + normal * (Mathf.Sin(ringPhase + .16f) * (radius + .18f) * .75f) + dir * lift;
                Glow(tail, center, dir, .015f, new Color(1.1f, .45f, 2.1f, charge * Mathf.Sin(life * Mathf.PI) * .48f));
            }
            float length = ray.Length;
            if (power > .001f && length > .01f)
            {
                // Splits the beam into segments of about .38, clamped to 4 to 180. A 10-unit beam
                // gives ceil(26.3) = 27. Past roughly 68.4 units the count stays at 180, so the
                // segments get longer.
                int rings = Mathf.Clamp(Mathf.CeilToInt(length / .38f), 4, 180);
                // Three ribbons are rotated 60° apart around the axis. Each has a faint wide
                // layer, a mid layer and a bright core. The pulse term swells the width by ±7.5%
                // in a wave that travels along the beam.
                for (int ribbon = 0; ribbon < 3; ++ribbon)
                {
                    float offset = ribbon * Mathf.PI / 3f;
                    Vector3 wide = side * Mathf.Cos(offset) + normal * Mathf.Sin(offset);
                    for (int i = 0; i < rings; ++i)
                    {
                        float a = length * i / rings, b = length * (i + 1) / rings;
                        float pulse = 1f + .075f * Mathf.Sin(a * 4f - t * 22f), outer = .72f * pulse;
                        Vector3 from = at + dir * a, to = at + dir * b;
                        SoftLine(from, to, wide, outer * 1.65f, new Color(.35f, .035f, 1.15f, power * .095f));
                        SoftLine(from, to, wide, outer * .83f, new Color(.95f, .22f, 2.7f, power * .22f));
                        Line(from, to, wide, outer * .3f, new Color(2.7f, 1.6f, 3.2f, power * .88f));
                    }
                }
                // Six helical strands twist in alternating directions. Min(1, a × 2) makes each
                // strand start on the axis at the muzzle and reach its full sweep of about .6
                // after half a unit of length.
                for (int strand = 0; strand < 6; ++strand)
                {
                    Vector3 previous = at;
                    for (int i = 0; i <= rings; ++i)
                    {
                        float a = length * i / rings;
                        float spin = a * (strand % 2 == 0 ? 1.7f : -1.35f) - t * 14f + strand * 1.047f;
                        float sweep = (.6f + .1f * Mathf.Sin(a * 3.4f + t * 17f + strand)) * Mathf.Min(1f, a * 2f);
                        Vector3 point = at + dir * a + side * (Mathf.Cos(spin) * sweep) + normal * (Mathf.Sin(spin) * sweep);
                        // Faces each stroke using the cross product of the beam axis and the
                        // strand's radial offset. The first point (i = 0) only seeds previous.
                        if (i > 0) Glow(previous, point, Vector3.Cross(dir, point - at - dir * a), .023f, new Color(1.3f, .45f, 2.6f, power * .65f));
                        previous = point;
                    }
                }
                for (int i = 0; i < 7; ++i)
                {
                    // Seven partial rings travel from muzzle to end and wrap. Their positions are
                    // staggered by 1/7 and the loop repeats 2.1 times per unit of t after Fire.
                    float a = Mathf.Repeat((t - BeamRules.Fire) * 2.1f - i / 7f, 1f);
                    Ring(at + dir * (length * a), side, normal, .78f + .22f * Mathf.Sin(a * Mathf.PI), t * 4f + i, Mathf.PI * .6f, .026f, new Color(1.2f, .6f, 2.8f, power * .6f));
                }
                float pulseAge = t - BeamRules.Fire;
                // A single shock ring fires during the first .4 after Fire. It grows from radius
                // .6 at 6 per unit of t while its alpha falls linearly. At age .2 the radius is
                // 1.8 and the alpha .35.
                if (pulseAge < .4f) Ring(at + dir * .2f, side, normal, .6f + pulseAge * 6f, 0f, Mathf.PI * 2f, .05f, new Color(1.4f, .5f, 2.8f, (1f - pulseAge / .4f) * .7f));
                // When the beam hits something, a splash is drawn on the wall plane, .08 off the
                // surface along its normal.
                if (ray.Blocked)
                {
                    Vector3 wallNormal = ray.Normal, wallSide = Vector3.Cross(wallNormal, Vector3.up).normalized;
                    // A vertical wall normal, such as a floor or ceiling hit, makes the cross
                    // product with up vanish, so the beam's own side axis is used instead.
                    if (wallSide.sqrMagnitude < .01f) wallSide = side;
                    Vector3 wallPlane = Vector3.Cross(wallNormal, wallSide).normalized, splash = ray.End + wallNormal * .08f;
                    for (int i = 0; i < 32; ++i)
                    {
                        // 32 sparks are spread by a fixed angle step. Each one moves outward from
                        // reach .2 to 2.6 over its life cycle and fades as life rises.
                        float spin = i * 2.399f + t * .4f, life = Mathf.Repeat(t * 2.5f + i * .123f, 1f);
                        float reach = .2f + life * 2.4f;
                        Vector3 outward = wallSide * Mathf.Cos(spin) + wallPlane * Mathf.Sin(spin);
                        Glow(splash + outward * reach + wallNormal * (.2f + Mathf.Sin(life * Mathf.PI) * .9f), splash + outward * (reach + .28f) + wallNormal * (.12f + Mathf.Sin(life * Mathf.PI) * .8f), wallNormal, .024f, new Color(1.8f, .65f, 2.7f, power * (1f - life) * .85f));
                    }
                    for (int i = 0; i < 3; ++i)
                    {
                        // Three shock rings, a third of a cycle apart, expand from .4 to 2.6 and
                        // fade.
                        float a = Mathf.Repeat((t - BeamRules.Fire) * 2.3f + i / 3f, 1f);
                        Ring(splash + wallNormal * .06f, wallSide, wallPlane, .4f + a * 2.2f, t, Mathf.PI * 2f, .035f, new Color(.65f, .12f, 1.6f, power * (1f - a) * .65f));
                    }
                }
            }
            // The mesh is cleared first, so the old triangle indices never point past the new,
            // possibly shorter, vertex list while it uploads.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            for (int i = 0; i < lights.Length; ++i)
            {
                // Light 0 sits at the muzzle, and lights 1 to 3 sit at 1/3, 2/3 and the end of the
                // ray.
                lights[i].transform.position = i == 0 ? at : Vector3.Lerp(at, ray.End, i / 3f);
                // Only the muzzle light responds to charge. The other lights stay dark until power
                // rises after Fire.
                lights[i].intensity = i == 0 ? charge * 3.2f + power * 3f : power * 2.3f;
            }
        }
        /// <summary>
        /// Disables drawing and zeroes the lights but leaves the last mesh in place. The next
        /// visible Apply overwrites it.
        /// </summary>
        internal void Hide()
        {
            renderer.enabled = false;
            foreach (Light light in lights) light.intensity = 0f;
        }
        /// <summary>
        /// Mesh and material are made with new rather than owned by a component, so they are
        /// destroyed separately from root. Root takes the light objects with it.
        /// </summary>
        internal void Dispose()
        {
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Bounded absolute turning used only until the prepared charge locks its line.
    /// It accumulates its own frame time rather than trusting Unity's coarse deltaTime.
    /// </summary>
    internal sealed class ChargeSteering
    {
        /// <summary>
        /// Turns current toward a target direction at a given rate. Its internal state is reset by
        /// Begin and whenever steering stops.
        /// </summary>
        private readonly GuardianTurning turning = new GuardianTurning();
        /// <summary>
        /// Facing at the moment the charge starts. Every turn limit is measured from here, not from
        /// current.
        /// </summary>
        private Quaternion launch;
        private Quaternion current;
        /// <summary>
        /// Must be called before each charge. It resets both rotations to the start facing and
        /// clears leftover turning motion.
        /// </summary>
        internal void Begin(Quaternion facing) { launch = current = facing; turning.Stop(); }
        internal Quaternion Advance(Vector3 targetDirection, float before, float now)
        {
            // Converts a frame's time span into steering time by clipping it to the window from
            // Windup .9 to SteeringFinish 1.95. For example, before .85 and now .95 give .05, and
            // any frame after 1.95 gives 0. Step is still called with that zero.
            float interval = Mathf.Max(0f, Mathf.Min(now, ChargeRules.SteeringFinish) - Mathf.Max(before, ChargeRules.Windup));
            return Step(targetDirection, interval);
        }
        internal Quaternion Step(Vector3 targetDirection, float dt)
        {
            targetDirection.y = 0f;
            // Only horizontal direction counts. A target closer than 2 horizontal units, or one
            // behind the current facing, freezes the heading and stops turning.
            if (targetDirection.sqrMagnitude < 4f || Vector3.Dot(current * Vector3.forward, targetDirection) <= 0f) { turning.Stop(); return current; }
            // Clamps the aim to ±35° from the launch heading. However many steps run, the dash
            // cannot bend further than that from where it started.
            float offset = Mathf.Clamp(Vector3.SignedAngle(launch * Vector3.forward, targetDirection, Vector3.up), -ChargeRules.MaximumTurn, ChargeRules.MaximumTurn);
            Vector3 window = Quaternion.AngleAxis(offset, Vector3.up) * (launch * Vector3.forward);
            current = turning.Step(current, window, dt, ChargeRules.TurnRate); return current;
        }
    }

    /// <summary>
    /// Keeps ordinary and stomp damage independent. A character crossed by the rush
    /// retains a later stomp check; an impact hit never makes the dash deal twice.
    /// </summary>
    internal sealed class ChargeDamageLedger
    {
        /// <summary>
        /// Separate sets let one target be hit once by the rush and once more by the stomp.
        /// </summary>
        private readonly HashSet<int> rush = new HashSet<int>(), stomp = new HashSet<int>();
        /// <summary>
        /// Returns true only on a target's first crossing of that kind and only when eligible. The
        /// set records the target even when eligible is false, so a later eligible crossing of the
        /// same kind still returns false.
        /// </summary>
        internal bool Cross(int target, bool impact, bool eligible) { return (impact ? stomp : rush).Add(target) && eligible; }
        /// <summary>
        /// Must run between charges, or targets hit in an earlier charge would be skipped.
        /// </summary>
        internal void Clear()
        {
            rush.Clear();
            stomp.Clear();
        }
    }

    /// <summary>
    /// Temporarily allows a fresh knockdown through. The Character lease restores
    /// the original invulnerability exactly after the one ordinary hit converts it.
    /// </summary>
    internal sealed class ChargeProneHitLease : IDisposable
    {
        private readonly Character target;
        private readonly bool previous;
        /// <summary>
        /// A target qualifies only if this rush knocked it down and it is still alive. It must also
        /// not be dodging and must have no cheat, quest or petrification protection.
        /// </summary>
        internal static bool Eligible(Character target, bool knockedByThisRush) { return knockedByThisRush && target && target.Alive && !target.Dodging && target.CharHurtType == Character.HurtType.Knockdown && !target.Cheats.Invincible && !target.QuestInvicibility && !target.IsPetrified; }
        /// <summary>
        /// When the target qualifies, its current Invincible flag is saved and cleared. Otherwise
        /// target stays null and Dispose does nothing, so a using block is safe either way.
        /// </summary>
        internal ChargeProneHitLease(Character victim, bool allow) { if (Eligible(victim, allow)) { target = victim; previous = target.Invincible; target.Invincible = false; } }
        /// <summary>
        /// Puts back the saved flag rather than forcing true, so a target that was not invincible
        /// stays that way.
        /// </summary>
        public void Dispose() { if (target) target.Invincible = previous; }
    }

    internal static class ChargeKnockdown
    {
        /// <summary>
        /// Knocks the target down unless it is already down or its stability is exhausted. The
        /// return value reports whether the target ends up knocked down or at zero stability. Dead,
        /// missing and invincible targets return false without any call.
        /// </summary>
        internal static bool Apply(Character target, Vector3 direction, Character dealer)
        {
            if (!target || !target.Alive || target.Invincible) return false;
            if (target.CharHurtType != Character.HurtType.Knockdown && target.Stability > 0f) target.AutoKnock(true, direction, dealer);
            return target.CharHurtType == Character.HurtType.Knockdown || target.Stability <= 0f;
        }
    }

    internal sealed class ChargeFx
    {
        private readonly GameObject root;
        private readonly ParticleSystem dust, chips;
        private readonly Material mistMaterial;
        private readonly Texture2D cloudTexture;
        /// <summary>
        /// Builds a 32×32 radial falloff texture for the dust, with alpha (1 − d)² where d is the
        /// distance from the centre divided by 16. A centre pixel at d ≈ .044 gets about .91, and
        /// the corners get 0.
        /// </summary>
        internal ChargeFx(GuardianModel visual, GuardianAsset asset, int environmentMask, Transform owner)
        {
            root = new GameObject("Stonebreaker ground debris");
            root.transform.SetParent(owner, false);
            Texture2D cloud = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; ++y) for (int x = 0; x < 32; ++x)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                cloud.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Max(0f, 1f - distance), 2f)));
            }
            cloud.Apply();
            cloudTexture = cloud;
            Material mist = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            mist.mainTexture = cloud;
            mistMaterial = mist;
            dust = Particles("Earth pressure dust", mist, null);
            // Rubble reuses the asset's first material and first geometry mesh as particle meshes.
            chips = Particles("Tumbling original stone rubble", asset.Materials[0], asset.GeometryData[0].Mesh);
        }
        /// <summary>
        /// Creates a system with emission and shape turned off, so particles only appear through
        /// Emit. They are simulated in world space, which keeps debris where it landed as the owner
        /// moves. Alpha fades from 1 to 0 over each particle's life.
        /// </summary>
        private ParticleSystem Particles(string name, Material material, Mesh mesh)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(root.transform, false);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false; main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, .9f);
            // The mesh argument picks the style. With a mesh, the particles are small, full-colour
            // rubble that falls under gravity and tumbles. With no mesh, they are larger tan puffs
            // that drift without gravity.
            main.startSize = mesh ? new ParticleSystem.MinMaxCurve(.08f, .15f) : new ParticleSystem.MinMaxCurve(.45f, 1.1f);
            main.startColor = mesh ? Color.white : new Color(.55f, .48f, .38f, .3f);
            main.gravityModifier = mesh ? 1f : 0f; main.maxParticles = 300;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var fade = system.colorOverLifetime; fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            if (mesh)
            {
                renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = mesh;
                var rotation = system.rotationOverLifetime; rotation.enabled = true; rotation.separateAxes = true;
                rotation.x = new ParticleSystem.MinMaxCurve(-5f, 5f); rotation.y = new ParticleSystem.MinMaxCurve(-7f, 7f); rotation.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            }
            return system;
        }
        /// <summary>
        /// Clears particles left over from an earlier charge before playing again.
        /// </summary>
        internal void Begin() { Stop(); dust.Play(); chips.Play(); }
        /// <summary>
        /// Spawns particles one at a time. Each is jittered within .28 of at, given a horizontal
        /// speed of up to ±speed and a rise of .6 to speed + 1.
        /// </summary>
        private void Emit(ParticleSystem p, Vector3 at, int count, float speed)
        {
            for (int i = 0; i < count; ++i)
            {
                ParticleSystem.EmitParams particle = new ParticleSystem.EmitParams();
                particle.position = at + UnityEngine.Random.insideUnitSphere * .28f;
                particle.velocity = new Vector3(UnityEngine.Random.Range(-speed, speed), UnityEngine.Random.Range(.6f, speed + 1f), UnityEngine.Random.Range(-speed, speed));
                p.Emit(particle, 1);
            }
        }
        /// <summary>
        /// One-off burst for the stomp impact: 64 dust puffs and 46 chips.
        /// </summary>
        internal void Impact(Vector3 at) { Emit(dust, at + Vector3.up * .2f, 64, 5f); Emit(chips, at + Vector3.up * .25f, 46, 6f); }
        /// <summary>
        /// Emits a trail on every call during the dash window, from .9 up to but not including
        /// 2.05, unless impact is set. The amount of debris therefore grows with how often this is
        /// called.
        /// </summary>
        internal void Apply(float t, Vector3 at, Quaternion facing, Vector3 direction, bool impact)
        {
            if (t >= ChargeRules.Windup && t < ChargeRules.DashEnd && !impact)
            {
                Emit(dust, at + Vector3.up * .15f, 2, 1.2f);
                if (UnityEngine.Random.value < .5f) Emit(chips, at + Vector3.up * .2f, 1, 2.4f);
            }
        }
        internal void Dispose()
        {
            Stop(); UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(mistMaterial); UnityEngine.Object.Destroy(cloudTexture);
        }
        internal void Stop() { dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); chips.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    }

    internal static class ChargeMotion
    {
        /// <summary>
        /// Expects the header, the clip name, then the sample times. Each channel follows as a node
        /// name, path, width and count × width floats, and the file must end exactly after the last
        /// channel. Any mismatch throws before the asset is changed, because the clip is only
        /// appended at the very end.
        /// </summary>
        internal static void Load(GuardianAsset asset, string directory)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "stonebreaker-charge-motion.bin"))))
            {
                if (new string(reader.ReadChars(4)) != "GCH1") throw new InvalidDataException("Invalid Charge motion header");
                var clip = new GuardianAsset.Clip { Name = reader.ReadString() };
                int count = reader.ReadInt32();
                if (count < 2 || count > 2000) throw new InvalidDataException("Invalid Charge sample count");
                clip.Times = new float[count];
                // Times must rise strictly. Equal or falling neighbours are rejected.
                for (int i = 0; i < count; ++i) { clip.Times[i] = reader.ReadSingle(); if (i > 0 && clip.Times[i] <= clip.Times[i - 1]) throw new InvalidDataException("Unsorted Charge timing"); }
                int channelCount = reader.ReadInt32();
                // Allows at most four channels per node in the asset.
                if (channelCount < 1 || channelCount > asset.Nodes.Length * 4) throw new InvalidDataException("Invalid Charge channel count");
                clip.Channels = new GuardianAsset.Channel[channelCount];
                for (int channelIndex = 0; channelIndex < channelCount; ++channelIndex)
                {
                    // Channels are bound by node name. A name the asset does not contain makes
                    // node −1 and fails the check below.
                    string name = reader.ReadString(); int node = Array.FindIndex(asset.Nodes, n => n.Name == name);
                    int path = reader.ReadInt32(), width = reader.ReadInt32();
                    if (node < 0 || path < 0 || path > 3 || width < 1 || width > 32) throw new InvalidDataException("Invalid Charge channel " + name);
                    var channel = new GuardianAsset.Channel { Node = node, Path = path, Width = width, Values = new float[count * width] };
                    for (int valueIndex = 0; valueIndex < channel.Values.Length; ++valueIndex)
                    {
                        float v = reader.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Invalid Charge value");
                        // Before storing, this negates the first value of each width-sized group
                        // for path 0. For path 1 it negates the second and third values of each
                        // group of four.
                        if ((path == 0 && valueIndex % width == 0) || (path == 1 && (valueIndex % 4 == 1 || valueIndex % 4 == 2))) v = -v;
                        channel.Values[valueIndex] = v;
                    }
                    clip.Channels[channelIndex] = channel;
                }
                // Accepts the clip only if its duration matches ChargeRules.Duration 3.85 within
                // .001 and the asset holds exactly six clips. The new clip then lands at index 6,
                // which is ChargeRules.Clip.
                if (reader.BaseStream.Position != reader.BaseStream.Length || Math.Abs(clip.Duration - ChargeRules.Duration) > .001f || asset.Clips.Length != 6) throw new InvalidDataException("Invalid Charge asset layout");
                Array.Resize(ref asset.Clips, 7); asset.Clips[6] = clip;
            }
        }
    }

    internal static class BeamRules
    {
        internal const int Clip = 7;
        internal const float Fire = 2.15f, End = 3.55f, Duration = 4.85f, Range = float.PositiveInfinity, VisualReach = 1000f, MinimumRange = 18f, Radius = .72f;
        internal const float TurnRate = 12f, MaximumTurn = 18f;
        internal static readonly float[] Pulses = { 2.33f, 2.66f, 2.99f, 3.32f };
        /// <summary>
        /// Clamped smoothstep from a to b. For example, Smooth(0, 1, .25) = .0625 × 2.5 ≈ .156.
        /// </summary>
        internal static float Smooth(float a, float b, float t) { float x = Mathf.Clamp01((t - a) / (b - a)); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Rises from .12 to 2.05 and falls from End 3.55 to 3.87. Together with Power, which is
        /// zero after 3.67, this makes BeamEffects hide everything once t passes 3.87.
        /// </summary>
        internal static float Charge(float t) { return Smooth(.12f, 2.05f, t) * (1f - Smooth(End, 3.87f, t)); }
        internal static float Power(float t) { return Smooth(Fire, 2.24f, t) * (1f - Smooth(3.42f, 3.67f, t)); }
        /// <summary>
        /// Grows from 0 at Fire to VisualReach over .14 of t, then jumps to infinity from 2.29 on.
        /// </summary>
        internal static float Length(float t) { return t < 2.29f ? VisualReach * Smooth(Fire, 2.29f, t) : float.PositiveInfinity; }
        /// <summary>
        /// The muzzle point is .6 along the local forward axis of the node called "Leyline core".
        /// </summary>
        internal static Vector3 Muzzle(GuardianModel model) { return model.Find("Leyline core").TransformPoint(new Vector3(0f, 0f, .6f)); }
        internal static void AimChest(GuardianModel model, Vector3 direction)
        {
            Transform chest = model.Find("Chest");
            // Applies the shortest rotation that turns the chest's current forward onto direction,
            // on top of whatever pose the chest already has.
            Quaternion correction = Quaternion.FromToRotation(chest.forward, direction); chest.rotation = correction * chest.rotation;
        }
    }

    internal static class ChargeRules
    {
        internal const int Clip = 6;
        internal const string StompFoot = "Foot.L", SupportFoot = "Foot.R";
        /// <summary>
        /// The dash runs from Windup .9 to DashEnd 2.05. Lock .72 falls before Windup.
        /// </summary>
        internal const float Windup = .9f, Lock = .72f, DashEnd = 2.05f, StompPeak = 2.45f, StompRelease = 2.52f, Impact = 2.69f, Duration = 3.85f;
        internal const float Distance = 18f, Range = 22f, BodyRadius = 1.65f, StompRadius = 6.5f;
        internal const float TurnRate = 45f, MaximumTurn = 35f, SteeringFinish = 1.95f;
        /// <summary>
        /// Smoothstep over 1.15 starting at Windup, so the distance reaches 18 exactly at DashEnd
        /// and holds there. At t 1.475, x = .5 and the distance is 9.
        /// </summary>
        internal static float DistanceAt(float t)
        {
            float x = Math.Max(0f, Math.Min(1f, (t - Windup) / 1.15f));
            return Distance * x * x * (3f - 2f * x);
        }
    }
}
