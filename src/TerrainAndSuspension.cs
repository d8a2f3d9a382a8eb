/*
 * Builds the guardian's ground-hugging visuals and its keyframed node motion. SpawnPlacement tests
 * a capsule footprint against environment colliders. StoneSuspensionData loads a binary timeline,
 * checked against a GuardianAsset's clip durations and node names, and Apply blends its keys onto
 * model.Nodes for the playing clip. TerrainClosePulse and TerrainWaveEffects are driven once per
 * frame with a TerrainWaveSurface: every point they draw is sampled on that surface and lifted by
 * the ground height minus ReferenceHeight. Both effect classes create objects under the model and
 * must be disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>Pure placement helper. Keeping this independent of Unity state makes it testable.</summary>
    internal static class SpawnPlacement
    {
        /// <summary>
        /// Default capsule radius and total height; GroundClearance raises the lower sphere so that
        /// on flat ground its bottom sits 0.12 above the feet instead of touching the floor.
        /// </summary>
        internal const float Radius = 1.3f;
        internal const float Height = 5.8f;
        internal const float GroundClearance = 0.12f;

        /// <summary>
        /// Convenience overload that uses the default Radius and Height.
        /// </summary>
        internal static void Capsule(Vector3 feet, Vector3 groundNormal,
            out Vector3 lower, out Vector3 upper)
        {
            Capsule(feet, groundNormal, Radius, Height, out lower, out upper);
        }

        internal static void Capsule(Vector3 feet, Vector3 groundNormal,
            float radius, float height, out Vector3 lower, out Vector3 upper)
        {
            // Dividing by the normal's y raises the lower sphere on slopes so it clears the
            // incline. Example with radius 1.3: flat ground (y 1) gives 1.3 + 0.12 = 1.42; y 0.5
            // gives 2.6 + 0.12 = 2.72. Below y 0.35 the value is clamped to 1.3 / 0.35 ≈ 3.71 +
            // 0.12 ≈ 3.83, and a zero normal also falls into that clamp.
            float lowerHeight = radius /
                Mathf.Max(0.35f, groundNormal.normalized.y) + GroundClearance;
            lower = feet + Vector3.up * lowerHeight;
            // The upper sphere centre sits radius below the top (5.8 - 1.3 = 4.5 by default); Max
            // keeps it no lower than the lower centre, so a steep slope or a short height
            // collapses the capsule to a sphere rather than inverting it.
            upper = feet + Vector3.up * Mathf.Max(lowerHeight, height - radius);
        }

        /// <summary>
        /// Default-size overload; an empty result means nothing in environmentMask overlaps the
        /// footprint at feet.
        /// </summary>
        internal static Collider[] Blockers(Vector3 feet, Vector3 groundNormal, int environmentMask)
        {
            return Blockers(feet, groundNormal, environmentMask, Radius, Height);
        }

        internal static Collider[] Blockers(Vector3 feet, Vector3 groundNormal,
            int environmentMask, float radius, float height)
        {
            Vector3 lower;
            Vector3 upper;
            Capsule(feet, groundNormal, radius, height, out lower, out upper);
            // Triggers are ignored, so only solid colliders in the mask count as blockers.
            return Physics.OverlapCapsule(lower, upper, radius, environmentMask,
                QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// Keyframed per-clip offsets and rotations that Apply layers onto groups of model nodes on top
    /// of their current pose.
    /// </summary>
    public sealed class StoneSuspensionData
    {
        public Motion[] Motions;

        /// <summary>
        /// Reads a fixed layout: a tag and version, then two motions. Each motion holds a clip
        /// index, key count, key times and group count; each group holds a mode, pivot, node names
        /// and seven floats per key. Every range, order and name is checked as it is read, and any
        /// mismatch throws InvalidDataException.
        /// </summary>
        public static StoneSuspensionData Load(GuardianAsset asset, string directory)
        {
            using (var reader = new BinaryReader(
                File.OpenRead(Path.Combine(directory, "stone-suspension.bin"))))
            {
                // The four-character tag and version 2 are checked before anything is allocated.
                if (new string(reader.ReadChars(4)) != "GSM1" || reader.ReadInt32() != 2)
                {
                    throw new InvalidDataException("Invalid stone suspension data");
                }
                var data = new StoneSuspensionData
                {
                    Motions = new Motion[2],
                };
                // Exactly two motions are read; both the array size and the loop bound are fixed
                // at 2.
                for (int motionIndex = 0; motionIndex < 2; motionIndex++)
                {
                    var motion = new Motion();
                    motion.Clip = reader.ReadInt32();
                    int keys = reader.ReadInt32();
                    // Only clip indices 1 and 6 are accepted. At least two keys are required so
                    // that Apply always has a low and a high key to blend.
                    if ((motion.Clip != 1 && motion.Clip != 6) ||
                        keys < 2 || keys > 2000)
                    {
                        throw new InvalidDataException("Invalid suspension clip");
                    }
                    motion.Times = new float[keys];
                    for (int key = 0; key < keys; key++)
                    {
                        motion.Times[key] = reader.ReadSingle();
                        // Times must rise strictly; duplicates are rejected. This keeps the binary
                        // search in Apply valid and keeps every span non-zero for InverseLerp.
                        if (key > 0 && motion.Times[key] <= motion.Times[key - 1])
                        {
                            throw new InvalidDataException("Invalid suspension timeline");
                        }
                    }
                    // The last key must match the clip's duration to within 0.001 so the timeline
                    // covers the whole clip; the first key time is not checked.
                    if (Math.Abs(motion.Times[keys - 1] -
                            asset.Clips[motion.Clip].Duration) > 0.001d)
                    {
                        throw new InvalidDataException("Suspension duration mismatch");
                    }
                    int groups = reader.ReadInt32();
                    // Between 1 and 64 groups per motion are allowed.
                    if (groups < 1 || groups > 64)
                    {
                        throw new InvalidDataException("Invalid suspension groups");
                    }
                    motion.Groups = new Group[groups];
                    for (int groupIndex = 0; groupIndex < groups; groupIndex++)
                    {
                        var group = new Group();
                        // Mode is read before its range check below; only 0 and 1 pass.
                        group.Mode = reader.ReadInt32();
                        // Pivot X is negated to match the X flip applied to each key's offset and
                        // rotation below.
                        group.Pivot = new Vector3(-reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        // Between 1 and 16 nodes per group are allowed.
                        int nodes = reader.ReadInt32();
                        if (group.Mode < 0 || group.Mode > 1 ||
                            nodes < 1 || nodes > 16)
                        {
                            throw new InvalidDataException("Invalid suspension group");
                        }
                        group.Nodes = new int[nodes];
                        for (int node = 0; node < nodes; node++)
                        {
                            string name = reader.ReadString();
                            // Names resolve to the first matching index in asset.Nodes at load
                            // time; Apply then uses the same indices into model.Nodes.
                            group.Nodes[node] = Array.FindIndex(asset.Nodes,
                                item => item.Name == name);
                            if (group.Nodes[node] < 0)
                            {
                                throw new InvalidDataException(
                                    "Suspension node missing: " + name);
                            }
                        }
                        // Seven floats per key: position x, y, z at offsets 0–2 and quaternion x,
                        // y, z, w at 3–6. Key 3, for example, occupies indices 21 to 27.
                        group.Values = new float[keys * 7];
                        for (int i = 0; i < group.Values.Length; i++)
                        {
                            float value = reader.ReadSingle();
                            // NaN and infinite values are rejected so they cannot spread into
                            // transforms during blending.
                            if (float.IsNaN(value) || float.IsInfinity(value))
                            {
                                throw new InvalidDataException(
                                    "Invalid suspension value");
                            }
                            // Negating position X and quaternion Y and Z mirrors each key across
                            // the X axis, the same flip applied to Pivot above, so offsets
                            // and rotations keep matching the mirrored pivot.
                            if (i % 7 == 0 || i % 7 == 4 || i % 7 == 5)
                            {
                                value = -value;
                            }
                            group.Values[i] = value;
                        }
                        motion.Groups[groupIndex] = group;
                    }
                    data.Motions[motionIndex] = motion;
                }
                // Trailing bytes after the last group make the file invalid.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    throw new InvalidDataException(
                        "Unexpected suspension data");
                }
                return data;
            }
        }

        /// <summary>
        /// Nothing changes when no motion matches clip. The result is added onto each node's
        /// current local pose, so a second call on the same pose compounds the effect.
        /// </summary>
        public void Apply(GuardianModel model, int clip, float time)
        {
            foreach (var motion in Motions)
            {
                if (motion.Clip != clip) continue;
                int low = 0;
                int high = motion.Times.Length - 1;
                // Binary search keeps Times[low] <= time < Times[high] until the two keys are
                // adjacent. Example: times {0, 0.5, 1, 1.5} and time 0.7 give middle 1 (low
                // becomes 1), then middle 2 (high becomes 2), so amount = (0.7 - 0.5) / 0.5 = 0.4.
                while (low + 1 < high)
                {
                    int middle = (low + high) / 2;
                    if (motion.Times[middle] <= time) low = middle;
                    else high = middle;
                }
                // InverseLerp clamps to 0–1, so a time before the first key holds the first key,
                // and a time past the end holds the last key.
                float amount = Mathf.InverseLerp(
                    motion.Times[low], motion.Times[high], time);
                foreach (var group in motion.Groups)
                {
                    float[] values = group.Values;
                    // Each key's seven values start at key index times 7.
                    int a = low * 7;
                    int b = high * 7;
                    Vector3 offset = Vector3.Lerp(
                        new Vector3(values[a], values[a + 1], values[a + 2]),
                        new Vector3(values[b], values[b + 1], values[b + 2]),
                        amount);
                    Quaternion rotation = Quaternion.Slerp(
                        new Quaternion(values[a + 3], values[a + 4],
                            values[a + 5], values[a + 6]),
                        new Quaternion(values[b + 3], values[b + 4],
                            values[b + 5], values[b + 6]),
                        amount);
                    foreach (int index in group.Nodes)
                    {
                        Transform node = model.Nodes[index];
                        // Mode 1 swings the node about Pivot, which is in the parent's local
                        // space, then adds the offset and pre-multiplies the rotation. Example:
                        // pivot (0,1,0), node at (0,2,0) and 90° about Z move the node to
                        // (-1,1,0).
                        if (group.Mode == 1)
                        {
                            node.localPosition = group.Pivot + rotation *
                                (node.localPosition - group.Pivot) + offset;
                            node.localRotation = rotation * node.localRotation;
                        }
                        else
                        {
                            node.localPosition += offset;
                            node.localRotation =
                                node.localRotation * rotation;
                        }
                    }
                }
                // Only the first motion whose clip matches is applied.
                break;
            }
        }

        /// <summary>
        /// One set of nodes moved together; Values holds seven floats per key of the owning
        /// Motion's Times.
        /// </summary>
        public sealed class Group
        {
            public int Mode;
            public int[] Nodes;
            public Vector3 Pivot;
            public float[] Values;
        }

        /// <summary>
        /// Timeline for one clip index; Times and every group's Values share the same key count.
        /// </summary>
        public sealed class Motion
        {
            public int Clip;
            public float[] Times;
            public Group[] Groups;
        }
    }

    /// <summary>
    /// Ring-and-rays shock pulse whose mesh is rebuilt on every visible Apply call and draped over
    /// the sampled ground.
    /// </summary>
    internal sealed class TerrainClosePulse : IDisposable
    {
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly MeshRenderer renderer;
        private readonly float maximumRadius;
        private readonly float energy;
        /// <summary>
        /// Buffers are reused across frames and refilled by Quad; the capacities only size the
        /// first allocation.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(1800);
        private readonly List<Color> colors = new List<Color>(1800);
        private readonly List<Vector2> uv = new List<Vector2>(1800);
        private readonly List<int> triangles = new List<int>(2700);

        internal int VertexCount { get { return vertices.Count; } }
        internal bool Visible { get { return renderer.enabled; } }
        internal Mesh Mesh { get { return mesh; } }
        internal Transform Transform { get { return root.transform; } }

        /// <summary>
        /// Creates a disabled child of the model with a dynamic mesh and an additive particle
        /// material. Sprites/Default is used when the first shader is not found.
        /// </summary>
        internal TerrainClosePulse(GuardianModel model, float radius = CombatRules.CloseSlamRadius,
            float strength = 1f)
        {
            maximumRadius = radius;
            energy = strength;
            root = new GameObject("Guardian close terrain shock pulse");
            root.transform.SetParent(model.transform, false);
            mesh = new Mesh();
            mesh.name = "Terrain-fitted close slam pulse";
            mesh.MarkDynamic();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(
                Shader.Find("Legacy Shaders/Particles/Additive") ??
                Shader.Find("Sprites/Default"));
            // When the material has a tint property it is set to white, so the colour comes from
            // the vertex colours that Quad writes.
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", Color.white);
            }
            renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
        }

        /// <summary>
        /// Angle 0 points along facing's forward axis and rises toward its right; height is the
        /// offset along facing's up axis before terrain fitting.
        /// </summary>
        private Vector3 Point(Vector3 origin, Quaternion facing,
            float angle, float radius, float height)
        {
            return origin + facing * new Vector3(
                Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius);
        }

        /// <summary>
        /// Appends one quad only if all four corners find ground; otherwise the whole quad is
        /// skipped so no corner is left floating.
        /// </summary>
        private void Quad(TerrainWaveSurface surface, Vector3 a, Vector3 b,
            Vector3 c, Vector3 d, Color color)
        {
            Vector3 sampleA;
            Vector3 sampleB;
            Vector3 sampleC;
            Vector3 sampleD;
            if (!surface.TrySample(a, out sampleA) ||
                !surface.TrySample(b, out sampleB) ||
                !surface.TrySample(c, out sampleC) ||
                !surface.TrySample(d, out sampleD))
            {
                return;
            }
            // Keeps each corner's height above ReferenceHeight but measures it from the local
            // ground. Example: reference 10, corner at 10.12 and ground at 11.5 give 11.62.
            a.y = sampleA.y + a.y - surface.ReferenceHeight;
            b.y = sampleB.y + b.y - surface.ReferenceHeight;
            c.y = sampleC.y + c.y - surface.ReferenceHeight;
            d.y = sampleD.y + d.y - surface.ReferenceHeight;
            int at = vertices.Count;
            // The mesh is drawn under root, so world points become root-local.
            vertices.Add(root.transform.InverseTransformPoint(a));
            vertices.Add(root.transform.InverseTransformPoint(b));
            vertices.Add(root.transform.InverseTransformPoint(c));
            vertices.Add(root.transform.InverseTransformPoint(d));
            for (int i = 0; i < 4; i++) colors.Add(color);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
            // The two triangles are a-b-c and a-c-d, which share the a–c diagonal.
            triangles.Add(at); triangles.Add(at + 1); triangles.Add(at + 2);
            triangles.Add(at); triangles.Add(at + 2); triangles.Add(at + 3);
        }

        /// <summary>
        /// Shown only while active, the surface is captured and the pulse is 0 to 0.55 after
        /// impact. When hidden, the mesh is left as it was.
        /// </summary>
        internal void Apply(TerrainWaveSurface surface, Vector3 center,
            Quaternion facing, float time, float impact, bool active)
        {
            float age = time - impact;
            renderer.enabled = active && surface.Captured &&
                age >= 0.00f && age < 0.55f;
            if (!renderer.enabled) return;
            vertices.Clear(); colors.Clear(); uv.Clear(); triangles.Clear();
            float radius = CombatRules.CloseRadiusAt(time, impact,
                maximumRadius);
            // Fades smoothly from 1 at impact to 0 at 0.55; halfway, at age 0.275, alpha is 0.5.
            float alpha = 1f - Mathf.SmoothStep(0f, 1f, age / 0.55f);
            // 128 segments of about 2.8° each around the ring.
            const int segments = 128;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments;
                float a1 = (i + 1) * Mathf.PI * 2f / segments;
                // Energy above 1 switches to angle-based ripples and Crest heights that differ at
                // each end of a segment; otherwise one wobble value per segment is used at both
                // ends.
                float h0 = energy > 1f
                    ? 0.07f * Mathf.Sin(a0 * 9f + age * 17f)
                    : 0.055f * Mathf.Sin(i * 1.7f + age * 17f);
                float c0 = energy > 1f
                    ? Crest(a0, age)
                    : 0.52f + 0.15f * Mathf.Sin(i * 0.37f + age * 11f);
                float c1 = energy > 1f
                    ? Crest(a1, age)
                    : c0;
                // Outer wall rising from radius - 0.18·energy at height 0.12 to radius + 0.07 at
                // the crest; segments 0, 19, 38 … 114 are skipped, leaving seven gaps.
                if (i % 19 != 0)
                {
                    Quad(surface, Point(center, facing, a0,
                        radius - 0.18f * energy + h0, 0.12f),
                        Point(center, facing, a0, radius + 0.07f + h0, c0),
                        Point(center, facing, a1, radius + 0.07f + h0, c1),
                        Point(center, facing, a1,
                            radius - 0.18f * energy + h0, 0.12f),
                        new Color(1.15f, 0.42f, 2.0f, alpha * 0.80f));
                }
                // Low inner band from radius - 0.58 to radius - 0.40, drawn for every segment.
                Quad(surface, Point(center, facing, a0, radius - 0.58f, 0.13f),
                    Point(center, facing, a0, radius - 0.40f, 0.15f),
                    Point(center, facing, a1, radius - 0.40f, 0.15f),
                    Point(center, facing, a1, radius - 0.58f, 0.13f),
                    new Color(0.70f, 0.14f, 1.5f, alpha * 0.55f));
                // Extra inner crest for strong pulses after 0.04 of age; every 23rd segment (six
                // of them) is left open.
                if (energy > 1f && age > 0.04f && i % 23 != 0)
                {
                    Quad(surface, Point(center, facing, a0, radius - 0.95f,
                        0.10f), Point(center, facing, a0, radius - 0.68f, c0 * 0.48f),
                        Point(center, facing, a1, radius - 0.68f, c1 * 0.48f),
                        Point(center, facing, a1, radius - 0.95f, 0.10f),
                        new Color(0.90f, 0.25f, 1.8f, alpha * 0.55f));
                }
            }
            // Eighteen jittered rays, each built from five pieces, running from 0.22 out to radius
            // - 0.40, which is the outer edge of the inner band.
            const int rays = 18;
            for (int ray = 0; ray < rays; ray++)
            {
                float a = ray * Mathf.PI * 2f / rays + 0.11f *
                    Mathf.Sin(ray * 2.7f);
                for (int step = 0; step < 5; step++)
                {
                    float r0 = 0.22f + (radius - 0.62f) * step / 5f;
                    float r1 = 0.22f + (radius - 0.62f) * (step + 1) / 5f;
                    float angle0 = a + 0.045f * Mathf.Sin(step * 3.7f + ray);
                    float angle1 = a + 0.045f *
                        Mathf.Sin((step + 1) * 3.7f + ray);
                    // Width is an angle in radians added on each side, so the rays widen with
                    // distance and scale with energy.
                    float width = (0.016f + 0.007f *
                        Mathf.Sin(ray + step)) * energy;
                    Quad(surface, Point(center, facing, angle0 - width, r0,
                        0.13f), Point(center, facing, angle0 + width, r0, 0.15f),
                        Point(center, facing, angle1 + width, r1, 0.15f),
                        Point(center, facing, angle1 - width, r1, 0.13f),
                        new Color(1.3f, 0.55f, 2.2f, alpha * 0.65f));
                }
            }
            // Clearing first drops the old triangles, so a smaller vertex list is never checked
            // against indices from the previous frame; the bounds are then refitted for culling.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Crest height ranges from energy × 0.39 to energy × 0.85 as the two waves travel around
        /// the ring.
        /// </summary>
        private float Crest(float angle, float age)
        {
            return energy * (0.62f +
                0.15f * Mathf.Sin(angle * 5f + age * 11f) +
                0.08f * Mathf.Sin(angle * 11f - age * 17f));
        }

        internal void Hide() { renderer.enabled = false; }

        /// <summary>
        /// The mesh and material were created here and are not owned by root, so each is destroyed
        /// separately.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(material);
        }
    }

    /// <summary>
    /// Takes over the model's slam ground effects, found by name prefix. Skinned wave meshes are
    /// replaced by CPU-built copies whose vertices are draped over the ground, and point effects
    /// are moved vertically to the sampled ground height.
    /// </summary>
    internal sealed class TerrainWaveEffects : IDisposable
    {
        /// <summary>
        /// Per-mesh working state: Base holds the rest vertices, Morphs holds frame-0 blend-shape
        /// deltas, Valid records which vertices found ground, and Output holds root-local
        /// positions.
        /// </summary>
        private sealed class WideEffect
        {
            internal Transform Source;
            internal SkinnedMeshRenderer Skin;
            internal Mesh Mesh;
            internal MeshRenderer Renderer;
            internal Vector3[] Base;
            internal Vector3[] Output;
            internal Vector3[][] Morphs;
            internal float[] Weights;
            internal bool[] Valid;
            internal int[] Triangles;
            internal int[] OutputTriangles;
        }

        private sealed class SmallEffect
        {
            internal Transform Source;
            internal Renderer Renderer;
        }

        private readonly GuardianModel model;
        private readonly GameObject root;
        private readonly List<WideEffect> wide = new List<WideEffect>();
        private readonly List<SmallEffect> small = new List<SmallEffect>();

        internal int WideCount { get { return wide.Count; } }
        internal int SmallCount { get { return small.Count; } }
        internal int FittedVertices { get; private set; }

        /// <summary>
        /// A node matching a wave prefix must carry a SkinnedMeshRenderer or construction throws.
        /// Its renderer is disabled and a disabled copy is created under root.
        /// </summary>
        internal TerrainWaveEffects(GuardianModel guardian)
        {
            model = guardian;
            root = new GameObject("Guardian terrain fitted effects");
            root.transform.SetParent(model.transform, false);
            for (int index = 0; index < model.Nodes.Length; index++)
            {
                Transform node = model.Nodes[index];
                string name = node.name;
                bool waveMesh = name.StartsWith("Slam shockwave ") ||
                    name.StartsWith("Slam ground fracture ") ||
                    name.StartsWith("Slam impact seal.");
                bool point = name.StartsWith("Slam debris ") ||
                    name.StartsWith("Slam ground spark ") ||
                    name.StartsWith("Slam rising surge ") ||
                    name.StartsWith("Slam pressure mist ");
                if (!waveMesh && !point) continue;
                Renderer original = node.GetComponent<Renderer>();
                if (point)
                {
                    small.Add(new SmallEffect { Source = node, Renderer = original });
                    continue;
                }
                var skin = node.GetComponent<SkinnedMeshRenderer>();
                if (!skin) throw new InvalidOperationException(
                    "Ground effect has no animated mesh: " + name);
                Mesh source = skin.sharedMesh;
                var effect = new WideEffect
                {
                    Source = node, Skin = skin,
                    Base = source.vertices,
                    Triangles = source.triangles,
                };
                int vertexCount = effect.Base.Length;
                effect.Output = new Vector3[vertexCount];
                effect.Valid = new bool[vertexCount];
                effect.OutputTriangles = new int[effect.Triangles.Length];
                // Only frame 0 of each blend shape is read, so each morph scales linearly with its
                // weight.
                effect.Morphs = new Vector3[source.blendShapeCount][];
                effect.Weights = new float[effect.Morphs.Length];
                for (int shape = 0; shape < effect.Morphs.Length; shape++)
                {
                    effect.Morphs[shape] = new Vector3[vertexCount];
                    source.GetBlendShapeFrameVertices(shape, 0,
                        effect.Morphs[shape], null, null);
                }
                effect.Mesh = new Mesh { name = "Terrain fitted " + name };
                // 32-bit indices allow source meshes with more than 65535 vertices.
                effect.Mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                effect.Mesh.MarkDynamic();
                effect.Mesh.vertices = effect.Base;
                effect.Mesh.colors = source.colors;
                effect.Mesh.uv = source.uv;
                effect.Mesh.triangles = effect.Triangles;
                GameObject effectObject = new GameObject(effect.Mesh.name);
                effectObject.transform.SetParent(root.transform, false);
                effectObject.AddComponent<MeshFilter>().sharedMesh = effect.Mesh;
                effect.Renderer = effectObject.AddComponent<MeshRenderer>();
                // The copy shares the source material and copies its property block, so
                // per-renderer overrides carry over.
                effect.Renderer.sharedMaterial = original.sharedMaterial;
                var properties = new MaterialPropertyBlock();
                original.GetPropertyBlock(properties);
                effect.Renderer.SetPropertyBlock(properties);
                effect.Renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                effect.Renderer.receiveShadows = false;
                effect.Renderer.enabled = false;
                original.enabled = false;
                wide.Add(effect);
            }
        }

        /// <summary>
        /// Call once per frame after animation. Vertices are placed from the node's transform and
        /// blend shapes only; bone skinning is not reproduced.
        /// </summary>
        internal void Apply(TerrainWaveSurface surface, bool active)
        {
            FittedVertices = 0;
            Matrix4x4 worldToRoot = root.transform.worldToLocalMatrix;
            foreach (WideEffect effect in wide)
            {
                // The skinned original is turned off on every call, whether or not the copy is
                // shown.
                effect.Skin.enabled = false;
                // A scale whose squared length is under 0.000001 (length under 0.001) hides the
                // copy.
                bool shown = active && surface.Captured &&
                    effect.Source.lossyScale.sqrMagnitude > 0.000001f;
                effect.Renderer.enabled = shown;
                if (!shown) continue;
                Matrix4x4 animated = effect.Source.localToWorldMatrix;
                for (int shape = 0; shape < effect.Weights.Length; shape++)
                {
                    // Blend weights run 0–100, so 50 becomes 0.5 of the morph delta.
                    effect.Weights[shape] =
                        effect.Skin.GetBlendShapeWeight(shape) * 0.01f;
                }
                for (int v = 0; v < effect.Base.Length; v++)
                {
                    Vector3 local = effect.Base[v];
                    for (int shape = 0; shape < effect.Morphs.Length; shape++)
                    {
                        local += effect.Morphs[shape][v] *
                            effect.Weights[shape];
                    }
                    Vector3 point = animated.MultiplyPoint3x4(local);
                    Vector3 ground;
                    effect.Valid[v] = surface.TrySample(point, out ground);
                    if (effect.Valid[v])
                    {
                        // Grounded vertices are lifted by the ground's rise over ReferenceHeight
                        // plus 0.06; vertices with no ground keep their animated height and only
                        // mark their triangles for removal.
                        point.y += ground.y - surface.ReferenceHeight + 0.06f;
                        FittedVertices++;
                    }
                    effect.Output[v] = worldToRoot.MultiplyPoint3x4(point);
                }
                // A triangle with any ungrounded vertex collapses to 0,0,0, which draws nothing,
                // and the index array keeps its length.
                for (int triangle = 0;
                     triangle < effect.Triangles.Length;
                     triangle += 3)
                {
                    int a = effect.Triangles[triangle];
                    int b = effect.Triangles[triangle + 1];
                    int c = effect.Triangles[triangle + 2];
                    bool keep = effect.Valid[a] && effect.Valid[b] &&
                        effect.Valid[c];
                    effect.OutputTriangles[triangle] = keep ? a : 0;
                    effect.OutputTriangles[triangle + 1] = keep ? b : 0;
                    effect.OutputTriangles[triangle + 2] = keep ? c : 0;
                }
                // The vertex count never changes, so the new triangles always stay within range.
                effect.Mesh.vertices = effect.Output;
                effect.Mesh.triangles = effect.OutputTriangles;
                effect.Mesh.RecalculateBounds();
            }
            // Point effects need active, a visible scale and ground under the node; TrySample runs
            // only when the first two hold.
            foreach (SmallEffect effect in small)
            {
                Vector3 ground = Vector3.zero;
                bool shown = active && effect.Source.lossyScale.sqrMagnitude >
                    0.000001f && surface.TrySample(effect.Source.position,
                        out ground);
                effect.Renderer.enabled = shown;
                if (shown)
                {
                    // The shift is added to the node's current position, so it compounds unless
                    // that position is reset before the next call.
                    effect.Source.position += Vector3.up *
                        (ground.y - surface.ReferenceHeight);
                }
            }
        }

        /// <summary>
        /// Hides both the fitted copies and the point effects.
        /// </summary>
        internal void Hide()
        {
            foreach (WideEffect effect in wide) effect.Renderer.enabled = false;
            foreach (SmallEffect effect in small) effect.Renderer.enabled = false;
        }

        /// <summary>
        /// Destroys the meshes built here and root, which holds the copy objects.
        /// </summary>
        public void Dispose()
        {
            foreach (WideEffect effect in wide)
                if (effect.Mesh) UnityEngine.Object.Destroy(effect.Mesh);
            if (root) UnityEngine.Object.Destroy(root);
        }
    }
}
