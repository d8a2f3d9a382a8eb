// Stand-in for UnityEngine's rendering data holders: Mesh, Shader, Material, MaterialPropertyBlock, textures
// (Texture2D, RenderTexture, Sprite, ImageConversion, Graphics.Blit), renderers (MeshFilter, MeshRenderer,
// SkinnedMeshRenderer, LineRenderer), Light and Camera, plus UnityEngine.Rendering's enums. There is no GPU:
// these objects keep what is set on them and compute what is derived (normals, tangents, bounds, combined
// meshes, pixels), validating input the way Unity does, so code using them runs and can be inspected.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    [Serializable]
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed class Mesh : Object
    {
        sealed class BlendShape
        {
            public string name;
            public readonly List<(float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)> frames =
                new List<(float, Vector3[], Vector3[], Vector3[])>();
            public BlendShape Copy()
            {
                var copy = new BlendShape { name = name };
                foreach (var f in frames) copy.frames.Add((f.weight, Dup(f.vertices), Dup(f.normals), Dup(f.tangents)));
                return copy;
            }
        }

        Vector3[] positions = new Vector3[0];
        Vector3[] normalData, tangentData;          // tangents: xyz here, handedness w below
        float[] tangentW;
        Vector2[][] uvData = new Vector2[8][];
        Color[] colorData;
        BoneWeight[] boneWeightData;
        Matrix4x4[] bindposeData = new Matrix4x4[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        List<BlendShape> blendShapes = new List<BlendShape>();
        Bounds meshBounds;
        IndexFormat format = IndexFormat.UInt16;
        internal bool isDynamic;

        public Mesh() { }

        static T[] Dup<T>(T[] a) => a == null ? null : (T[])a.Clone();
        static T[] Out<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public IndexFormat indexFormat { get => format; set => format = value; }
        public int vertexCount => positions.Length;
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public void MarkDynamic() { isDynamic = true; }

        public Vector3[] vertices { get => Out(positions); set => SetPositions(value); }
        public void SetVertices(List<Vector3> inVertices) => SetPositions(inVertices?.ToArray());
        void SetPositions(Vector3[] value)
        {
            value = value ?? new Vector3[0];
            if (value.Length > 65535 && format == IndexFormat.UInt16)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16 bit indices (set indexFormat to UInt32).");
                return;
            }
            int highest = submeshes.Count == 0 ? -1 : submeshes.Max(s => s.Length == 0 ? -1 : s.Max());
            if (highest >= value.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            int n = value.Length;
            if (n != positions.Length)
            {
                // Unity resizes the other vertex channels with the vertex buffer.
                normalData = Resize(normalData, n); tangentData = Resize(tangentData, n); tangentW = Resize(tangentW, n);
                for (int i = 0; i < uvData.Length; i++) uvData[i] = Resize(uvData[i], n);
                colorData = Resize(colorData, n); boneWeightData = Resize(boneWeightData, n);
            }
            positions = (Vector3[])value.Clone();
        }
        static T[] Resize<T>(T[] a, int n) { if (a == null) return null; Array.Resize(ref a, n); return a; }

        // A per-vertex channel: null or empty removes it; any other size than vertexCount is refused, as in Unity.
        T[] Channel<T>(T[] value, T[] current, string what)
        {
            if (value == null || value.Length == 0) return null;
            if (value.Length != positions.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return (T[])value.Clone();
        }
        public Vector3[] normals { get => Out(normalData); set => normalData = Channel(value, normalData, "normals"); }
        public Vector2[] uv { get => Out(uvData[0]); set => uvData[0] = Channel(value, uvData[0], "uv"); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            uvData[channel] = Channel(uvs?.ToArray(), uvData[channel], "uv" + (channel == 0 ? "" : (channel + 1).ToString()));
        }
        public Color[] colors { get => Out(colorData); set => colorData = Channel(value, colorData, "colors"); }
        public Color32[] colors32
        {
            get => colorData == null ? new Color32[0] : colorData.Select(c => (Color32)c).ToArray();
            set => colorData = Channel(value?.Select(c => (Color)c).ToArray(), colorData, "colors32");
        }
        public void SetColors(List<Color> inColors) => colorData = Channel(inColors?.ToArray(), colorData, "colors");
        public BoneWeight[] boneWeights { get => Out(boneWeightData); set => boneWeightData = Channel(value, boneWeightData, "boneWeights"); }
        public Matrix4x4[] bindposes { get => Out(bindposeData); set => bindposeData = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        /// <summary>Tangents as computed by RecalculateTangents (xyz, w = handedness); stand-in accessor.</summary>
        internal (Vector3 xyz, float w)[] Tangents => tangentData == null ? new (Vector3, float)[0] : tangentData.Select((t, i) => (t, tangentW[i])).ToArray();

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can not be negative."); return; }
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }
        /// <summary>All submeshes' triangles; assigning makes a single submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                if (!ValidIndices(value ?? new int[0], 0)) return;
                submeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        bool ValidIndices(int[] indices, int baseVertex)
        {
            if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= positions.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + positions.Length);
                    return false;
                }
            return true;
        }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return (int[])submeshes[submesh].Clone();
        }
        public uint GetIndexCount(int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return (uint)submeshes[submesh].Length;
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= submeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            triangles = triangles ?? new int[0];
            if (!ValidIndices(triangles, baseVertex)) return;
            submeshes[submesh] = triangles.Select(i => i + baseVertex).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        public int blendShapeCount => blendShapes.Count;
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != positions.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices array size must match the vertex count (" + positions.Length + ").");
            if (deltaNormals != null && deltaNormals.Length != positions.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaNormals array size must match the vertex count.");
            if (deltaTangents != null && deltaTangents.Length != positions.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaTangents array size must match the vertex count.");
            BlendShape shape = blendShapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null) blendShapes.Add(shape = new BlendShape { name = shapeName });
            else if (frameWeight <= shape.frames[shape.frames.Count - 1].weight)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's weight of blend shape '" + shapeName + "'.");
            shape.frames.Add((frameWeight, Dup(deltaVertices), Dup(deltaNormals), Dup(deltaTangents)));
        }
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (shapeIndex < 0 || shapeIndex >= blendShapes.Count) throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            BlendShape shape = blendShapes[shapeIndex];
            if (frameIndex < 0 || frameIndex >= shape.frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            var frame = shape.frames[frameIndex];
            Fill(deltaVertices, frame.vertices, "deltaVertices"); Fill(deltaNormals, frame.normals, "deltaNormals"); Fill(deltaTangents, frame.tangents, "deltaTangents");
        }
        void Fill(Vector3[] target, Vector3[] source, string what)
        {
            if (target == null) return;
            if (target.Length != positions.Length) throw new ArgumentException(what + " array size must match the vertex count (" + positions.Length + ").");
            if (source != null) Array.Copy(source, target, target.Length); else Array.Clear(target, 0, target.Length);
        }

        public void Clear(bool keepVertexLayout = true)
        {
            positions = new Vector3[0]; normalData = tangentData = null; tangentW = null; uvData = new Vector2[8][];
            colorData = null; boneWeightData = null; submeshes = new List<int[]> { new int[0] }; blendShapes.Clear();
            meshBounds = default;
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { meshBounds = default; return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (Vector3 p in positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var b = new Bounds(); b.SetMinMax(min, max); meshBounds = b;
        }
        /// <summary>Area-weighted face normals summed at each vertex index (vertices are not welded, as in Unity).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = positions[s[i]], b = positions[s[i + 1]], c = positions[s[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sum[s[i]] += face; sum[s[i + 1]] += face; sum[s[i + 2]] += face;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalData = sum.Length == 0 ? null : sum;
        }
        /// <summary>Per-vertex tangents from uv0 and normals (Lengyel's method), w = handedness.</summary>
        public void RecalculateTangents()
        {
            int n = positions.Length;
            if (n == 0 || normalData == null || uvData[0] == null) { tangentData = null; tangentW = null; return; }
            Vector2[] uv0 = uvData[0];
            var tan = new Vector3[n]; var bitan = new Vector3[n];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int i0 = s[i], i1 = s[i + 1], i2 = s[i + 2];
                    Vector3 e1 = positions[i1] - positions[i0], e2 = positions[i2] - positions[i0];
                    Vector2 d1 = uv0[i1] - uv0[i0], d2 = uv0[i2] - uv0[i0];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r, tdir = (e2 * d1.x - e1 * d2.x) * r;
                    tan[i0] += sdir; tan[i1] += sdir; tan[i2] += sdir;
                    bitan[i0] += tdir; bitan[i1] += tdir; bitan[i2] += tdir;
                }
            tangentData = new Vector3[n]; tangentW = new float[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nm = normalData[i];
                Vector3 t = (tan[i] - nm * Vector3.Dot(nm, tan[i])).normalized;
                if (t.sqrMagnitude < .5f) t = Vector3.Cross(nm, Mathf.Abs(nm.x) < .9f ? Vector3.right : Vector3.up).normalized;
                tangentData[i] = t;
                tangentW[i] = Vector3.Dot(Vector3.Cross(nm, t), bitan[i]) < 0f ? -1f : 1f;
            }
        }

        /// <summary>Replaces this mesh with the instances' meshes: every vertex of each source mesh (transformed by its
        /// matrix when useMatrices) and the chosen submesh's triangles, merged into one submesh or one per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            if (combine == null) throw new ArgumentNullException(nameof(combine));
            var used = new List<(CombineInstance ci, int index)>();
            for (int i = 0; i < combine.Length; i++)
            {
                CombineInstance ci = combine[i];
                if (!ci.mesh) { Debug.LogError("Combine mesh instance " + i + " is null."); continue; }
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= ci.mesh.subMeshCount) { Debug.LogError("Submesh index " + ci.subMeshIndex + " is invalid for mesh instance " + i + "."); continue; }
                used.Add((ci, i));
            }
            bool hasNormals = used.Any(u => u.ci.mesh.normalData != null), hasTangents = used.Any(u => u.ci.mesh.tangentData != null);
            bool hasColors = used.Any(u => u.ci.mesh.colorData != null);
            bool[] hasUV = Enumerable.Range(0, 8).Select(c => used.Any(u => u.ci.mesh.uvData[c] != null)).ToArray();
            var pos = new List<Vector3>(); var nor = new List<Vector3>(); var tan = new List<Vector3>(); var tanW = new List<float>();
            var col = new List<Color>(); var uvs = Enumerable.Range(0, 8).Select(_ => new List<Vector2>()).ToArray();
            var subs = new List<List<int>>();
            if (mergeSubMeshes) subs.Add(new List<int>());
            foreach (var (ci, _) in used)
            {
                Mesh m = ci.mesh; Matrix4x4 matrix = ci.transform, inv = matrix.inverse;
                int baseVertex = pos.Count, count = m.positions.Length;
                for (int v = 0; v < count; v++)
                {
                    pos.Add(useMatrices ? matrix.MultiplyPoint3x4(m.positions[v]) : m.positions[v]);
                    if (hasNormals)
                    {
                        Vector3 nv = m.normalData != null ? m.normalData[v] : Vector3.zero;
                        // Normals go through the inverse transpose so non-uniform scale keeps them perpendicular.
                        if (useMatrices) nv = new Vector3(inv.m00 * nv.x + inv.m10 * nv.y + inv.m20 * nv.z,
                            inv.m01 * nv.x + inv.m11 * nv.y + inv.m21 * nv.z, inv.m02 * nv.x + inv.m12 * nv.y + inv.m22 * nv.z).normalized;
                        nor.Add(nv);
                    }
                    if (hasTangents)
                    {
                        Vector3 tv = m.tangentData != null ? m.tangentData[v] : Vector3.zero;
                        tan.Add(useMatrices ? matrix.MultiplyVector(tv).normalized : tv);
                        tanW.Add(m.tangentW != null ? m.tangentW[v] : 1f);
                    }
                    if (hasColors) col.Add(m.colorData != null ? m.colorData[v] : Color.white);
                    for (int c = 0; c < 8; c++) if (hasUV[c]) uvs[c].Add(m.uvData[c] != null ? m.uvData[c][v] : Vector2.zero);
                }
                if (!mergeSubMeshes) subs.Add(new List<int>());
                subs[subs.Count - 1].AddRange(m.submeshes[ci.subMeshIndex].Select(i => i + baseVertex));
            }
            if (pos.Count > 65535 && format == IndexFormat.UInt16)
            {
                Debug.LogError("Mesh.CombineMeshes: the combined mesh has " + pos.Count + " vertices, more than 16 bit indices allow (set indexFormat to UInt32).");
                return;
            }
            positions = pos.ToArray();
            normalData = hasNormals ? nor.ToArray() : null;
            tangentData = hasTangents ? tan.ToArray() : null; tangentW = hasTangents ? tanW.ToArray() : null;
            colorData = hasColors ? col.ToArray() : null;
            for (int c = 0; c < 8; c++) uvData[c] = hasUV[c] ? uvs[c].ToArray() : null;
            boneWeightData = null; bindposeData = new Matrix4x4[0]; blendShapes.Clear();
            submeshes = subs.Count == 0 ? new List<int[]> { new int[0] } : subs.Select(s => s.ToArray()).ToList();
            RecalculateBounds();
        }

        protected override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.positions = Dup(positions); copy.normalData = Dup(normalData); copy.tangentData = Dup(tangentData); copy.tangentW = Dup(tangentW);
            copy.uvData = uvData.Select(Dup).ToArray(); copy.colorData = Dup(colorData); copy.boneWeightData = Dup(boneWeightData);
            copy.bindposeData = Dup(bindposeData); copy.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            copy.blendShapes = blendShapes.Select(s => s.Copy()).ToList();
            return copy;
        }
    }

    /// <summary>A built-in shader: its name and the properties (with their defaults) that it declares.</summary>
    public sealed class Shader : Object
    {
        internal readonly Dictionary<string, object> properties;   // Color, float, or null for a texture slot

        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        static Shader()
        {
            var gray = new Color(.5f, .5f, .5f, .5f);
            Add("Standard", ("_Color", Color.white), ("_MainTex", null), ("_Glossiness", .5f), ("_GlossMapScale", 1f),
                ("_Metallic", 0f), ("_MetallicGlossMap", null), ("_BumpScale", 1f), ("_BumpMap", null), ("_OcclusionStrength", 1f),
                ("_OcclusionMap", null), ("_EmissionColor", Color.black), ("_EmissionMap", null), ("_GlossyReflections", 1f),
                ("_SpecularHighlights", 1f));
            Add("Legacy Shaders/Particles/Additive", ("_TintColor", gray), ("_MainTex", null), ("_InvFade", 1f));
            Add("Particles/Additive", ("_TintColor", gray), ("_MainTex", null), ("_InvFade", 1f));
            Add("Legacy Shaders/Particles/Alpha Blended", ("_TintColor", gray), ("_MainTex", null), ("_InvFade", 1f));
            Add("Unlit/Color", ("_Color", Color.white));
            Add("Sprites/Default", ("_Color", Color.white), ("_MainTex", null));
        }
        static void Add(string name, params (string property, object value)[] declared) =>
            builtIn[name] = new Shader(name, declared.ToDictionary(p => p.property, p => p.value));
        Shader(string name, Dictionary<string, object> properties) { this.name = name; this.properties = properties; }

        /// <summary>The one shared instance of a known built-in shader, or null.</summary>
        public static Shader Find(string name) => name != null && builtIn.TryGetValue(name, out Shader s) ? s : null;
        internal bool Declares(string property) => properties.ContainsKey(property);
    }

    public class Material : Object
    {
        Shader shaderValue;
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader.");
            shaderValue = shader;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
            name = source.name;
        }
        void CopyFrom(Material source)
        {
            shaderValue = source.shaderValue;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures); keywords = new HashSet<string>(source.keywords);
        }
        protected override Object CloneObject() { var copy = (Material)base.CloneObject(); copy.CopyFrom(this); return copy; }

        public Shader shader { get => shaderValue; set { if (value != null) shaderValue = value; } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) =>
            shaderValue.Declares(name) || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        object Default(string name) => shaderValue.properties.TryGetValue(name, out object v) ? v : null;

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Default(name) is Color d ? d : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) && t ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        internal void CopyTo(MaterialPropertyBlock target) { target.colors = new Dictionary<string, Color>(colors); }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    /// <summary>Base of textures: size, sampling settings and the 8-bit pixels (row 0 at the bottom, as in Unity).</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];
        internal static readonly Color32 Neutral = new Color32(128, 128, 128, 255);
        internal Texture() { }
        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        internal void Allocate(int width, int height, Color32 fill)
        {
            w = width; h = height;
            pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        }
        protected override Object CloneObject() { var copy = (Texture)base.CloneObject(); copy.pixels = (Color32[])pixels.Clone(); return copy; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        bool readable = true;
        internal readonly TextureFormat format;
        internal readonly bool mipChain, linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Failed to create texture because of invalid parameters (" + width + "x" + height + ").");
            format = textureFormat; this.mipChain = mipChain; this.linear = linear;
            Allocate(width, height, Neutral);
        }

        /// <summary>A shared 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.Allocate(4, 4, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        void Readable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
        int Wrap(int v, int size) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(v, 0, size - 1) : ((v % size) + size) % size;

        public void SetPixel(int x, int y, Color color) { Readable(); pixels[Wrap(y, h) * w + Wrap(x, w)] = color; }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: the array has " + colors.Length + " colors but the texture has " + pixels.Length + " pixels.");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) readable = false;
        }
        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            if (!from) { Debug.LogError("ReadPixels: there is no active RenderTexture to read from (no screen in this stand-in)."); return; }
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int rw = Mathf.RoundToInt(source.width), rh = Mathf.RoundToInt(source.height);
            if (sx < 0 || sy < 0 || sx + rw > from.w || sy + rh > from.h || destX < 0 || destY < 0 || destX + rw > w || destY + rh > h)
                Debug.LogError("Trying to read pixel out of bounds");
            for (int y = 0; y < rh; y++)
                for (int x = 0; x < rw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = from.pixels[fy * from.w + fx];
                }
        }

        /// <summary>Reads the size of a PNG (IHDR) or JPEG (SOF0/1/2) image and resizes the texture to it; the pixels
        /// are not decoded and become a neutral grey. Anything else is refused and leaves the texture unchanged.</summary>
        internal bool Load(byte[] data, bool markNonReadable)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!ImageSize(data, out int width, out int height)) return false;
            Allocate(width, height, Neutral);
            readable = !markNonReadable;
            return true;
        }
        static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length >= 24 && png.Select((b, i) => d[i] == b).All(x => x) && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                width = Big32(d, 16); height = Big32(d, 20);
                return width > 0 && height > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int p = 2;
                while (p + 3 < d.Length)
                {
                    if (d[p] != 0xFF) return false;
                    byte marker = d[p + 1];
                    if (marker == 0xFF) { p++; continue; }
                    if (marker == 0xD8 || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) { p += 2; continue; }
                    if (marker == 0xD9 || marker == 0xDA) return false;     // end of image or scan before any frame header
                    int length = d[p + 2] << 8 | d[p + 3];
                    if (length < 2) return false;
                    if (marker >= 0xC0 && marker <= 0xC2)
                    {
                        if (p + 8 >= d.Length) return false;
                        height = d[p + 5] << 8 | d[p + 6]; width = d[p + 7] << 8 | d[p + 8];
                        return width > 0 && height > 0;
                    }
                    p += 2 + length;
                }
            }
            return false;
        }
        static int Big32(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) =>
            (tex ?? throw new ArgumentNullException(nameof(tex))).Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static int made;
        static RenderTexture current;
        internal readonly RenderTextureFormat format;
        internal readonly RenderTextureReadWrite readWrite;
        internal readonly int depth;

        RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.depth = depth; this.format = format; this.readWrite = readWrite;
            Allocate(width, height, new Color32(0, 0, 0, 0));
        }
        public static RenderTexture active { get => current ? current : null; set => current = value; }

        /// <summary>A render texture from the pool of released temporaries, or a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture.GetTemporary: invalid size " + width + "x" + height + ".");
            RenderTexture rt = pool.FirstOrDefault(t => t && t.w == width && t.h == height && t.depth == depthBuffer && t.format == format && t.readWrite == readWrite);
            if (rt != null) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + ++made + " " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, resampling to dest's size (nearest texel); dest becomes the active target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            if (!dest) { Debug.LogWarning("Graphics.Blit to the screen does nothing in this stand-in."); return; }
            for (int y = 0; y < dest.h; y++)
            {
                int sy = Math.Min(source.h - 1, (int)((y + .5f) * source.h / dest.h));
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = Math.Min(source.w - 1, (int)((x + .5f) * source.w / dest.w));
                    dest.pixels[y * dest.w + x] = source.pixels[sy * source.w + sx];
                }
            }
            RenderTexture.active = dest;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) { Debug.LogError("Sprite.Create: texture is null."); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create a sprite (" + rect + ") from a " + texture.width + "x" + texture.height + " texture: the rect is out of the texture bounds.");
                return null;
            }
            if (pixelsPerUnit <= 0f) { Debug.LogError("Sprite.Create: pixelsPerUnit must be greater than zero."); return null; }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Renderer : Component
    {
        bool enabledValue = true;
        Material[] materials = new Material[0];
        [NonSerialized] MaterialPropertyBlock block;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock(); properties.CopyTo(block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (block != null) block.CopyTo(dest); else dest.Clear();
        }

        /// <summary>World-space axis-aligned box around what this renderer draws.</summary>
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return result;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] Mesh instance;
        public Mesh sharedMesh { get => shared; set => shared = value; }
        /// <summary>This filter's own copy of the mesh, made on first access like Unity's MeshFilter.mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (!shared) return null;
                if (instance != shared) { instance = Instantiate(shared); instance.name = shared.name + " Instance"; shared = instance; }
                return instance;
            }
            set { shared = value; instance = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? Transformed(filter.sharedMesh.bounds, transform.localToWorldMatrix) : base.WorldBounds();
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Mesh shared;
        Transform[] boneArray = new Transform[0];
        float[] weights = new float[0];
        Bounds? local;

        public Mesh sharedMesh { get => shared; set { shared = value; weights = new float[value ? value.blendShapeCount : 0]; local = null; } }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get => local ?? (shared ? shared.bounds : default); set => local = value; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        bool Shape(int index)
        {
            int count = shared ? shared.blendShapeCount : 0;
            if (weights.Length < count) Array.Resize(ref weights, count);
            if (index >= 0 && index < count) return true;
            Debug.LogError("Array index (" + index + ") is out of bounds (size=" + count + ")");
            return false;
        }
        public void SetBlendShapeWeight(int index, float value) { if (Shape(index)) weights[index] = value; }
        public float GetBlendShapeWeight(int index) => Shape(index) ? weights[index] : 0f;

        // Stand-in: the rest-pose mesh bounds through this renderer's transform (no skinning is evaluated).
        internal override Bounds WorldBounds() => shared ? Transformed(shared.bounds, transform.localToWorldMatrix) : base.WorldBounds();
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        /// <summary>Sets the first positionCount points (positionCount itself is not changed), as in Unity.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }
        internal override Bounds WorldBounds()
        {
            if (points.Length == 0) return base.WorldBounds();
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 World(Vector3 p) => useWorldSpace ? p : m.MultiplyPoint3x4(p);
            var b = new Bounds(World(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(World(p));
            b.extents += Vector3.one * (widthMultiplier * .5f);
            return b;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
