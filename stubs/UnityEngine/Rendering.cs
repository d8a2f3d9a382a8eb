// Stand-in for UnityEngine's rendering data holders: Mesh, Shader, Material, MaterialPropertyBlock, textures
// (Texture2D, RenderTexture, Sprite, ImageConversion, Graphics.Blit), renderers (MeshFilter, MeshRenderer,
// SkinnedMeshRenderer, LineRenderer), Light and Camera, plus UnityEngine.Rendering's enums. There is no GPU:
// meshes keep their vertices, normals, uvs, colours, triangles and blend-shape deltas and compute bounds, normals
// and combined vertices; materials keep what is set on them; textures keep only their size (LoadImage reads a
// PNG's); renderers give their bounds and skinned ones their blend-shape weights. The rest is accepted and not kept.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt32 = 1 }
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

    public enum SkinQuality { Bone4 = 4 }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        Vector3[] normalData;
        Vector2[] uvData;
        Color[] colorData;
        List<int[]> submeshes = new List<int[]> { new int[0] };
        List<Vector3[]> blendShapes = new List<Vector3[]>();   // each shape's vertex deltas
        Bounds meshBounds;

        public Mesh() { }

        static T[] Dup<T>(T[] a) => a == null ? null : (T[])a.Clone();
        static T[] Out<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public IndexFormat indexFormat { get; set; }
        public int vertexCount => positions.Length;
        public Bounds bounds => meshBounds;
        public void MarkDynamic() { }

        public Vector3[] vertices { get => Out(positions); set => positions = Out(value); }
        public void SetVertices(List<Vector3> inVertices) => positions = inVertices.ToArray();
        public Vector3[] normals { get => Out(normalData); set => normalData = Dup(value); }
        public Vector2[] uv { get => Out(uvData); set => uvData = Dup(value); }
        /// <summary>The callers set only channel 0, the one uv reads.</summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uvData = uvs.ToArray();
        public Color[] colors { get => Out(colorData); set => colorData = Dup(value); }
        public Color32[] colors32 { set => colorData = value.Select(c => (Color)c).ToArray(); }
        public void SetColors(List<Color> inColors) => colorData = inColors.ToArray();
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }

        public int subMeshCount => submeshes.Count;
        /// <summary>All submeshes' triangles; assigning makes a single submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set
            {
                submeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;
        public void SetTriangles(int[] triangles, int submesh)
        {
            submeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public int blendShapeCount => blendShapes.Count;
        /// <summary>Keeps the vertex deltas; the callers add one frame to each shape and read only those.</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) =>
            blendShapes.Add(deltaVertices);
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) =>
            Array.Copy(blendShapes[shapeIndex], deltaVertices, deltaVertices.Length);

        public void Clear()
        {
            positions = new Vector3[0]; normalData = null; uvData = null; colorData = null;
            submeshes = new List<int[]> { new int[0] }; blendShapes = new List<Vector3[]>();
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
        /// <summary>
        /// RecalculateTangents does nothing in this stub and keeps no tangents, unlike Unity, which
        /// recalculates the mesh's tangents from its normals and uvs.
        /// </summary>
        public void RecalculateTangents() { }

        /// <summary>Sets this mesh's vertices to every vertex of each instance's mesh through its matrix, and one
        /// submesh to the chosen submeshes' triangles (merged and transformed, as the one caller asks).</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var pos = new List<Vector3>(); var tris = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                int baseVertex = pos.Count;
                foreach (Vector3 p in ci.mesh.positions) pos.Add(ci.transform.MultiplyPoint3x4(p));
                tris.AddRange(ci.mesh.submeshes[ci.subMeshIndex].Select(i => i + baseVertex));
            }
            positions = pos.ToArray();
            submeshes = new List<int[]> { tris.ToArray() };
            RecalculateBounds();
        }

        protected override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.submeshes = new List<int[]>(submeshes); copy.blendShapes = new List<Vector3[]>(blendShapes);
            return copy;
        }
    }

    /// <summary>A built-in shader, known by name.</summary>
    public sealed class Shader : Object
    {
        /// <summary>
        /// Find gives null for any name outside these five in this stub, unlike Unity, which finds
        /// any shader included in the build.
        /// </summary>
        static readonly Dictionary<string, Shader> builtIn = new[] { "Standard", "Legacy Shaders/Particles/Additive",
            "Legacy Shaders/Particles/Alpha Blended", "Unlit/Color", "Sprites/Default" }.ToDictionary(n => n, n => new Shader(n));
        Shader(string name) { this.name = name; }

        /// <summary>The one shared instance of a known built-in shader, or null.</summary>
        public static Shader Find(string name) => name != null && builtIn.TryGetValue(name, out Shader s) ? s : null;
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

        /// <summary>Whether the property was set on this material.</summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) && t ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        public void Clear() { }
        /// <summary>
        /// SetColor keeps nothing and Clear clears nothing in this stub, unlike Unity's block,
        /// which stores the values for the renderers it is given to.
        /// </summary>
        public void SetColor(string name, Color value) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }

    /// <summary>Base of textures: their size.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Texture() { }
        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height) { w = width; h = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }

        /// <summary>A shared 4x4 texture.</summary>
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4));

        /// <summary>
        /// SetPixel, SetPixels, Apply and ReadPixels do nothing in this stub, so no pixel data is
        /// ever kept or read, unlike Unity, which writes and uploads the texture's pixels.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>Reads the size of a PNG image (IHDR) into the texture; the pixels are not decoded. Anything else
        /// is refused and leaves the texture unchanged.</summary>
        internal bool Load(byte[] d)
        {
            // Only PNG data is accepted here, and only its header size is read, whereas Unity's
            // LoadImage also decodes JPG data and fills in the pixels.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length < 24 || !png.Select((b, i) => d[i] == b).All(x => x) || d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R')
                return false;
            int width = Big32(d, 16), height = Big32(d, 20);
            if (width <= 0 || height <= 0) return false;
            w = width; h = height;
            return true;
        }
        static int Big32(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth buffer, format and read/write arguments are ignored in this stub, and
        /// ReleaseTemporary frees nothing, unlike Unity, which pools and releases these textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { w = width, h = height };
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing in this stub, unlike Unity, which draws the source into the
        /// destination render texture.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Create ignores all its arguments here and gives a sprite with no texture or rect, unlike
        /// Unity, whose sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public class Renderer : Component
    {
        bool enabledValue = true;
        Material[] materials = new Material[0];

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>
        /// Both calls do nothing in this stub, so a block read back stays as it was, unlike Unity,
        /// which applies and copies the renderer's per-object properties.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }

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
        public Mesh sharedMesh { get => shared; set => shared = value; }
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
        float[] weights = new float[0];

        public Mesh sharedMesh { get => shared; set { shared = value; weights = new float[value ? value.blendShapeCount : 0]; } }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights[index];

        // Stand-in: the rest-pose mesh bounds through this renderer's transform (no skinning is evaluated).
        internal override Bounds WorldBounds() => shared ? Transformed(shared.bounds, transform.localToWorldMatrix) : base.WorldBounds();
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float widthMultiplier { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount { get; set; }
        /// <summary>
        /// SetPosition and SetPositions keep nothing in this stub and do not change positionCount,
        /// unlike Unity, which stores the points of the drawn line.
        /// </summary>
        public void SetPosition(int index, Vector3 position) { }
        public void SetPositions(Vector3[] positions) { }
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>No camera is ever made here, so there is none.</summary>
        public static Camera main => null;
    }
}
