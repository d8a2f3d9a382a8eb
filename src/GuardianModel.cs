/*
 * Loads a guardian model from a directory and builds it as an animated Unity hierarchy. The
 * directory holds textures and a gzip-compressed binary asset with materials, a node hierarchy,
 * meshes, skins, animation clips and a few scalar parameters. GuardianAsset reads these in a
 * coroutine that yields between steps, and it records every Unity object it creates so that
 * Dispose can destroy them. Load disposes a half-read asset when reading fails.
 * GuardianModel.Build turns the nodes into Transforms with renderers, then Play starts a clip and
 * Advance moves time forward. Each Sample call resets the bind pose, applies the clip's channels,
 * then blends from the pose captured when Play was called.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>
    /// Parsed model data plus ownership of the meshes, materials and textures made while reading
    /// it; disposing it destroys them, so renderers built from it stop working afterwards.
    /// </summary>
    public sealed class GuardianAsset : IDisposable
    {
        public Node[] Nodes; public Geometry[] GeometryData; public Material[] Materials; public Skin[] Skins; public Clip[] Clips; public BarrageData Barrage; public StoneSuspensionData StoneMotion;
        /// <summary>
        /// Parent is -1 for a root and otherwise an earlier node index; Mesh and Skin are indexes
        /// into GeometryData and Skins, with negative values meaning none.
        /// </summary>
        public sealed class Node { public string Name; public int Parent, Mesh, Skin; public Vector3 Position, Scale; public Quaternion Rotation; }
        /// <summary>
        /// Tint is the mesh's average vertex colour; Weights holds the default blend-shape weights
        /// as fractions, multiplied by 100 wherever they are applied.
        /// </summary>
        public sealed class Geometry { public Mesh Mesh; public int Material; public Color Tint; public float[] Weights; }
        public sealed class Skin { public int[] Joints; public Matrix4x4[] Bindposes; }
        /// <summary>
        /// Path selects the target: 0 position, 1 rotation, 2 scale, 3 blend-shape weights. Values
        /// holds Width floats per keyframe, frame after frame, so its length is Times.Length times
        /// Width.
        /// </summary>
        public sealed class Channel { public int Node, Path, Width; public float[] Values; }
        /// <summary>
        /// Read guarantees at least two strictly increasing times, so Duration is the last key's
        /// time and is greater than the first.
        /// </summary>
        public sealed class Clip { public string Name; public float[] Times; public Channel[] Channels; public float Duration { get { return Times[Times.Length - 1]; } } }
        public float Impact, WaveEnd, Radius, HalfAngle; public Vector3 WaveOrigin;
        public string VisualVersion;
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private T Own<T>(T obj) where T : UnityEngine.Object { owned.Add(obj); return obj; }
        /// <summary>
        /// Caps every count read from the file, so a corrupt value such as -1 or a huge number
        /// throws before any array is allocated.
        /// </summary>
        private static int Count(BinaryReader r, int max) { int c = r.ReadInt32(); if (c < 0 || c > max) throw new InvalidDataException("Invalid guardian asset count: " + c); return c; }
        /// <summary>
        /// The checked multiply throws on overflow, and a short read throws EndOfStreamException
        /// instead of returning partly filled data; raw bytes are copied in the platform's byte
        /// order.
        /// </summary>
        private static float[] Floats(BinaryReader r, int n) { byte[] b = r.ReadBytes(checked(n*4)); if (b.Length != n*4) throw new EndOfStreamException(); float[] v = new float[n]; Buffer.BlockCopy(b,0,v,0,b.Length); return v; }
        private static int[] Ints(BinaryReader r, int n) { byte[] b = r.ReadBytes(checked(n*4)); if (b.Length != n*4) throw new EndOfStreamException(); int[] v = new int[n]; Buffer.BlockCopy(b,0,v,0,b.Length); return v; }
        private static Vector3 Vector(BinaryReader r) { return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
        private static Vector3[] Vectors(BinaryReader r, int n) { float[] f=Floats(r,n*3); Vector3[] v=new Vector3[n]; for(int i=0;i<n;i++)v[i]=new Vector3(f[i*3],f[i*3+1],f[i*3+2]); return v; }
        /// <summary>
        /// The 2x2 texture is only a placeholder that LoadImage resizes; it is added to owned
        /// before loading, so a failed load still gets destroyed. Normal and mask maps pass linear
        /// as true so their data is not gamma converted.
        /// </summary>
        private Texture2D Texture(string dir, string filename, bool linear) { Texture2D t=Own(new Texture2D(2,2,TextureFormat.RGBA32,true,linear)); t.name=filename; if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(dir,filename)),false)) throw new InvalidDataException("Texture failed: "+filename); t.wrapMode=TextureWrapMode.Repeat; t.filterMode=FilterMode.Trilinear; t.anisoLevel=4; return t; }
        public static IEnumerator Load(string directory, Action<GuardianAsset> completed)
        {
            GuardianAsset asset = new GuardianAsset();
            bool success=false;
            // success is set before completed runs, so the callback receives an asset it now owns.
            // If reading throws, or the coroutine is stopped and disposed early, the finally block
            // disposes the reader, which closes its file, and destroys every Unity object created
            // so far.
            IEnumerator load=asset.Read(directory);
            try { while(load.MoveNext()) yield return load.Current; success=true; completed(asset); }
            finally { ((IDisposable)load).Dispose(); if(!success) asset.Dispose(); }
        }
        /// <summary>
        /// Order matters: all textures are loaded before the stream is opened because materials
        /// refer to them, node data precedes the geometry and clip checks that index into it, and
        /// the motion loaders run only after the stream is closed.
        /// </summary>
        private IEnumerator Read(string dir)
        {
            Barrage=BarrageData.Load(dir);
            Texture2D stoneColor=Texture(dir,"weathered-stone-basecolor.png",false), stoneNormal=Texture(dir,"weathered-stone-normal-unity.png",true), crystalColor=Texture(dir,"purple-mana-crystal-basecolor.png",false), crystalNormal=Texture(dir,"purple-mana-crystal-normal-unity.png",true);
            Texture2D stoneMask=Texture(dir,"weathered-stone-metallic.png",true), stoneAmbientOcclusion=Texture(dir,"weathered-stone-occlusion.png",true);
            // Yields here and later spread the load across frames instead of stalling one frame.
            yield return null;
            using (FileStream file = File.OpenRead(Path.Combine(dir, "guardian.lga.gz"))) using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress)) using (BinaryReader r = new BinaryReader(gzip))
            {
                // The magic text and version 2 are both required; anything else is rejected before
                // any further reads.
                if (new string(r.ReadChars(4)) != "LGAR" || r.ReadInt32() != 2) throw new InvalidDataException("Unsupported guardian asset format.");
                VisualVersion=r.ReadString();
                // The additive shader falls back to an older name if the legacy one is missing;
                // all three shaders must exist or reading stops.
                Materials=new Material[Count(r,64)]; Shader standard=Shader.Find("Standard"), additive=Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive"), unlitColor=Shader.Find("Unlit/Color");
                if(!standard||!additive||!unlitColor) throw new InvalidOperationException("Required built-in Unity shaders are unavailable.");
                for(int i=0;i<Materials.Length;i++)
                {
                    string name=r.ReadString(); Color colour=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); Vector3 emission=Vector(r); float smoothness=r.ReadSingle(),metallic=r.ReadSingle(); bool transparent=r.ReadInt32()!=0; int mapping=r.ReadInt32();
                    // Only unmapped materials can be rune-bold: for example emission (0.2, 0.6,
                    // 0.1) has a maximum channel of 0.6, above 0.5, so the material uses the unlit
                    // colour shader unless it is transparent.
                    bool runeBold=mapping==0 && Mathf.Max(emission.x,Mathf.Max(emission.y,emission.z))>0.5f;
                    Material material=Own(new Material(transparent?additive:(runeBold?unlitColor:standard))); material.name=name; material.SetColor("_Color",colour);
                    // Overrides the file colour with channel values above 1; material index 3 gets
                    // the brighter of the two.
                    if(runeBold && !transparent) material.SetColor("_Color",i==3?new Color(2.8f,1.9f,4.5f,1f):new Color(1.3f,0.65f,2.5f,1f));
                    // _TintColor scales colour plus emission by 0.32 and halves alpha: red 0.5
                    // with emission 0.5 gives 0.32.
                    material.SetColor("_TintColor",new Color((colour.r+emission.x)*.32f,(colour.g+emission.y)*.32f,(colour.b+emission.z)*.32f,colour.a*.5f)); material.SetFloat("_Glossiness",smoothness); material.SetFloat("_Metallic",metallic);
                    if(emission.sqrMagnitude>0f){material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor",new Color(emission.x,emission.y,emission.z));}
                    // Mapping 1 selects the stone textures and also sets the metallic and
                    // occlusion maps; any other nonzero mapping selects the crystal textures with
                    // normal maps only.
                    if(mapping!=0){Texture2D colourTexture=mapping==1?stoneColor:crystalColor,normalTexture=mapping==1?stoneNormal:crystalNormal;material.mainTexture=colourTexture;material.SetTexture("_BumpMap",normalTexture);material.SetFloat("_BumpScale",.8f);material.EnableKeyword("_NORMALMAP");if(mapping==1){material.SetTexture("_MetallicGlossMap",stoneMask);material.EnableKeyword("_METALLICGLOSSMAP");material.SetTexture("_OcclusionMap",stoneAmbientOcclusion);material.SetFloat("_OcclusionStrength",.72f);} }
                    Materials[i]=material;
                }
                Nodes=new Node[Count(r,2000)];
                // Requiring each parent to precede its child lets Build parent every node in one
                // forward pass and rules out cycles.
                for(int i=0;i<Nodes.Length;i++){Node n=new Node();n.Name=r.ReadString();n.Parent=r.ReadInt32();n.Mesh=r.ReadInt32();n.Skin=r.ReadInt32();n.Position=Vector(r);n.Rotation=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());n.Scale=Vector(r);Nodes[i]=n;if(n.Parent>=i||n.Parent<-1)throw new InvalidDataException("Node hierarchy is not ordered.");}
                GeometryData=new Geometry[Count(r,2000)];
                for(int g=0;g<GeometryData.Length;g++)
                {
                    // Vertex and index counts are bounded before any buffers are read.
                    string name=r.ReadString(); int material=r.ReadInt32(),vertexCount=Count(r,1000000),indexCount=Count(r,4000000);
                    if(material<0||material>=Materials.Length||indexCount%3!=0)throw new InvalidDataException("Invalid mesh.");
                    // 32-bit indices allow meshes with more than 65535 vertices.
                    Mesh mesh=Own(new Mesh());mesh.name=name;mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices=Vectors(r,vertexCount);mesh.normals=Vectors(r,vertexCount);float[] uvs=Floats(r,vertexCount*2);Vector2[] uv=new Vector2[vertexCount];for(int i=0;i<vertexCount;i++)uv[i]=new Vector2(uvs[i*2],uvs[i*2+1]);mesh.uv=uv;
                    float[] colours=Floats(r,vertexCount*4);Color[] color=new Color[vertexCount];Color totalColor=Color.clear;for(int i=0;i<vertexCount;i++){color[i]=new Color(colours[i*4],colours[i*4+1],colours[i*4+2],colours[i*4+3]);totalColor+=color[i];}mesh.colors=color;
                    // Every index is checked against the vertex count before the triangles are
                    // assigned to the mesh.
                    int[] triangles=Ints(r,indexCount); foreach(int i in triangles) if(i<0||i>=vertexCount)throw new InvalidDataException("Mesh index outside vertices."); mesh.triangles=triangles;
                    // A nonzero flag means four joint indices and four weights follow for each
                    // vertex; without it the mesh has no bone weights of its own.
                    if(r.ReadInt32()!=0){int[] joints=Ints(r,vertexCount*4);float[] weights=Floats(r,vertexCount*4);BoneWeight[] boneWeights=new BoneWeight[vertexCount];for(int i=0;i<vertexCount;i++)boneWeights[i]=new BoneWeight{boneIndex0=joints[i*4],boneIndex1=joints[i*4+1],boneIndex2=joints[i*4+2],boneIndex3=joints[i*4+3],weight0=weights[i*4],weight1=weights[i*4+1],weight2=weights[i*4+2],weight3=weights[i*4+3]};mesh.boneWeights=boneWeights;}
                    int blendShapes=Count(r,32);float[] defaults=new float[blendShapes];
                    // Each shape is added as one frame at weight 100 and is followed by its
                    // default weight, which is why defaults are later scaled by 100.
                    for(int shape=0;shape<blendShapes;shape++){Vector3[] deltaVertices=Vectors(r,vertexCount),deltaNormals=Vectors(r,vertexCount);mesh.AddBlendShapeFrame("Mana "+shape,100f,deltaVertices,deltaNormals,null);defaults[shape]=r.ReadSingle();}
                    // Tangents are recalculated only for meshes without blend shapes; bounds are
                    // always recalculated.
                    mesh.RecalculateBounds(); if(blendShapes==0)mesh.RecalculateTangents();
                    // An empty mesh gets white as its tint, which avoids dividing by zero.
                    GeometryData[g]=new Geometry{Mesh=mesh,Material=material,Tint=vertexCount>0?totalColor/vertexCount:Color.white,Weights=defaults};
                    // Yields after geometries 0, 5, 10 and so on.
                    if(g%5==0){yield return null;}
                }
                Skins=new Skin[Count(r,32)];
                // Each bindpose is read as 16 floats, row by row, since matrix[a,b] sets row a,
                // column b.
                for(int sidx=0;sidx<Skins.Length;sidx++){int joints=Count(r,256);Skin s=new Skin{Joints=Ints(r,joints),Bindposes=new Matrix4x4[joints]};for(int j=0;j<joints;j++){Matrix4x4 matrix=new Matrix4x4();for(int a=0;a<4;a++)for(int b=0;b<4;b++)matrix[a,b]=r.ReadSingle();s.Bindposes[j]=matrix;}Skins[sidx]=s;}
                Clips=new Clip[Count(r,16)];
                for(int cidx=0;cidx<Clips.Length;cidx++)
                {
                    // The time count is checked only after its floats are read, so a one-key clip
                    // fails here.
                    Clip c=new Clip();c.Name=r.ReadString();int times=Count(r,5000);c.Times=Floats(r,times);if(times<2)throw new InvalidDataException("Clip has no timeline.");
                    for(int i=1;i<times;i++)if(c.Times[i]<=c.Times[i-1])throw new InvalidDataException("Clip times must increase.");
                    // Each channel needs a valid node, a path from 0 to 3 and a width of at least
                    // 1; its value count is times times width, checked for overflow.
                    c.Channels=new Channel[Count(r,5000)];for(int i=0;i<c.Channels.Length;i++){Channel channel=new Channel{Node=r.ReadInt32(),Path=r.ReadInt32(),Width=Count(r,32)};if(channel.Node<0||channel.Node>=Nodes.Length||channel.Path<0||channel.Path>3||channel.Width<1)throw new InvalidDataException("Invalid animation channel.");channel.Values=Floats(r,checked(times*channel.Width));c.Channels[i]=channel;}
                    Clips[cidx]=c;yield return null;
                }
                Impact=r.ReadSingle();WaveEnd=r.ReadSingle();Radius=r.ReadSingle();HalfAngle=r.ReadSingle();WaveOrigin=Vector(r);
                // Any byte left after the final fields makes the whole file invalid.
                if(r.BaseStream.ReadByte()!=-1)throw new InvalidDataException("Unexpected asset data.");
            }
            // The motion loaders receive the filled-in asset and the same directory.
            ChargeMotion.Load(this,dir);
            BeamMotion.Load(this,dir);
            UltimateMotion.Load(this,dir);
            StoneMotion=StoneSuspensionData.Load(this,dir);
        }
        /// <summary>
        /// Objects that are already destroyed fail the check and are skipped; clearing the list
        /// makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach(UnityEngine.Object o in owned) if(o) UnityEngine.Object.Destroy(o);
            owned.Clear();
        }
    }
    /// <summary>
    /// Builds a Transform hierarchy from a GuardianAsset and poses it by sampling the asset's
    /// clips, cross-fading from the previous pose when a clip starts.
    /// </summary>
    public sealed class GuardianModel : MonoBehaviour
    {
        public GuardianAsset Asset; public Transform[] Nodes; private SkinnedMeshRenderer[] skins;
        /// <summary>
        /// Snapshot of every node's pose and blend weights, taken by Play, which Sample blends away
        /// from over blendDuration.
        /// </summary>
        private Vector3[] previousPositions, previousScales; private Quaternion[] previousRotations; private float[][] previousWeights; private float blend, blendDuration;
        private readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
        public int ClipIndex {get;private set;} public float TimeInClip {get;private set;}
        /// <summary>
        /// Build expects a fully loaded asset and creates new GameObjects, so it is meant to run
        /// once per model.
        /// </summary>
        public void Build(GuardianAsset asset)
        {
            Asset=asset;Nodes=new Transform[asset.Nodes.Length];skins=new SkinnedMeshRenderer[Nodes.Length];previousPositions=new Vector3[Nodes.Length];previousScales=new Vector3[Nodes.Length];previousRotations=new Quaternion[Nodes.Length];previousWeights=new float[Nodes.Length][];
            // Nodes[n.Parent] already exists here because every parent index is lower than its
            // child's.
            for(int i=0;i<Nodes.Length;i++){GuardianAsset.Node n=asset.Nodes[i];Transform t=new GameObject(n.Name).transform;t.SetParent(n.Parent<0?transform:Nodes[n.Parent],false);t.localPosition=n.Position;t.localRotation=n.Rotation;t.localScale=n.Scale;Nodes[i]=t;}
            for(int i=0;i<Nodes.Length;i++)
            {
                GuardianAsset.Node n=asset.Nodes[i]; if(n.Mesh<0) continue; GuardianAsset.Geometry geometry=asset.GeometryData[n.Mesh];
                Renderer renderer;
                // A mesh with blend shapes but no skin still needs a SkinnedMeshRenderer, so it
                // gets one bone at its own node with an identity bindpose, weighted fully to that
                // bone.
                if(n.Skin>=0 || geometry.Weights.Length>0)
                {
                    SkinnedMeshRenderer skin=Nodes[i].gameObject.AddComponent<SkinnedMeshRenderer>(); skins[i]=skin;
                    // The bindposes are set on the shared mesh from the asset, and the root bone
                    // is always the first node.
                    if(n.Skin>=0) { GuardianAsset.Skin skinData=asset.Skins[n.Skin]; geometry.Mesh.bindposes=skinData.Bindposes; Transform[] joints=new Transform[skinData.Joints.Length]; for(int j=0;j<joints.Length;j++) joints[j]=Nodes[skinData.Joints[j]]; skin.bones=joints; skin.rootBone=Nodes[0]; }
                    else { BoneWeight[] weights=new BoneWeight[geometry.Mesh.vertexCount]; for(int v=0;v<weights.Length;v++) weights[v]=new BoneWeight{boneIndex0=0,weight0=1f}; geometry.Mesh.boneWeights=weights; geometry.Mesh.bindposes=new[]{Matrix4x4.identity}; skin.bones=new[]{Nodes[i]}; skin.rootBone=Nodes[i]; }
                    // Fixed large bounds together with updateWhenOffscreen stop culling from
                    // hiding parts that animate away from the mesh's static bounds.
                    skin.sharedMesh=geometry.Mesh; skin.localBounds=new Bounds(Vector3.zero,new Vector3(80,40,80)); skin.updateWhenOffscreen=true; skin.quality=SkinQuality.Bone4; renderer=skin;
                    // previousWeights is sized here because Play's snapshot loop reads one slot
                    // per blend shape.
                    previousWeights[i]=new float[geometry.Weights.Length]; for(int w=0;w<geometry.Weights.Length;w++) skin.SetBlendShapeWeight(w,geometry.Weights[w]*100f);
                }
                else { Nodes[i].gameObject.AddComponent<MeshFilter>().sharedMesh=geometry.Mesh; renderer=Nodes[i].gameObject.AddComponent<MeshRenderer>(); }
                renderer.sharedMaterial=asset.Materials[geometry.Material];
                Color sourceColor=renderer.sharedMaterial.GetColor("_Color");
                // The reused property block multiplies the material colour by the mesh's average
                // vertex tint for this renderer only, leaving the shared material unchanged.
                properties.Clear(); properties.SetColor("_Color",sourceColor*geometry.Tint); renderer.SetPropertyBlock(properties);
                // Only physically lit materials cast and receive shadows; unlit
                // and additive parts would otherwise show dark shadow patches.
                bool physicallyLit=renderer.sharedMaterial.shader.name=="Standard";
                renderer.shadowCastingMode=physicallyLit?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=physicallyLit;
            }
            // Starts clip 0 at time 0 with no transition, so the model is posed immediately.
            Play(0,0f);
        }
        /// <summary>
        /// Linear search that returns the first node with that name, or null.
        /// </summary>
        public Transform Find(string name){for(int i=0;i<Nodes.Length;i++)if(Asset.Nodes[i].Name==name)return Nodes[i];return null;}
        /// <summary>
        /// Captures the current pose before switching; a transition of 0 or less makes the new clip
        /// apply at full weight at once.
        /// </summary>
        public void Play(int clip,float transition)
        {
            for(int i=0;i<Nodes.Length;i++){previousPositions[i]=Nodes[i].localPosition;previousRotations[i]=Nodes[i].localRotation;previousScales[i]=Nodes[i].localScale;if(skins[i]) for(int w=0;w<previousWeights[i].Length;w++)previousWeights[i][w]=skins[i].GetBlendShapeWeight(w);}
            ClipIndex=clip;TimeInClip=0f;blend=0f;blendDuration=transition;Sample(0f);
        }
        /// <summary>
        /// Clips 0 and 1 wrap and all others stop at their end: with a duration of 2, time 1.9 plus
        /// dt 0.3 becomes 0.2 when wrapping and 2 otherwise. blend keeps growing either way.
        /// </summary>
        public void Advance(float dt){TimeInClip+=dt;blend+=dt;float d=Asset.Clips[ClipIndex].Duration;if(ClipIndex==0 || ClipIndex==1)TimeInClip%=d;else TimeInClip=Mathf.Min(TimeInClip,d);Sample(TimeInClip);}
        /// <summary>
        /// Moves time within the current clip without changing the blend progress.
        /// </summary>
        public void Seek(float time){TimeInClip=Mathf.Clamp(time,0f,Asset.Clips[ClipIndex].Duration);Sample(TimeInClip);}
        /// <summary>
        /// Keyframes are stored frame after frame, so component c of frame f is at f * Width + c.
        /// </summary>
        private float Value(GuardianAsset.Channel ch,int frame,int component){return ch.Values[frame*ch.Width+component];}
        public void Sample(float time)
        {
            // The binary search brackets time between keys a and b: for times [0,1,2,3] and time
            // 1.5 it ends with a=1, b=2 and u=0.5. Times outside the range clamp u to 0 or 1. w
            // eases from 0 to 1 with SmoothStep over the transition.
            GuardianAsset.Clip clip=Asset.Clips[ClipIndex]; int a=0,b=clip.Times.Length-1; while(a+1<b){int mid=(a+b)/2;if(clip.Times[mid]<=time)a=mid;else b=mid;} float u=Mathf.InverseLerp(clip.Times[a],clip.Times[b],time); float w=blendDuration<=0?1f:Mathf.SmoothStep(0,1,blend/blendDuration);
            // Resetting every node to its bind pose and default weights first stops values from an
            // earlier clip persisting on nodes this clip does not animate.
            for(int i=0;i<Nodes.Length;i++){GuardianAsset.Node n=Asset.Nodes[i];Transform t=Nodes[i];t.localPosition=n.Position;t.localRotation=n.Rotation;t.localScale=n.Scale;if(skins[i]) { float[] target=Asset.GeometryData[n.Mesh].Weights; for(int j=0;j<target.Length;j++) skins[i].SetBlendShapeWeight(j,target[j]*100f); }}
            foreach(GuardianAsset.Channel ch in clip.Channels){Transform t=Nodes[ch.Node];
                // Blend-shape channels assume the target node has a SkinnedMeshRenderer, with
                // channel component j driving shape j.
                if(ch.Path==3)for(int j=0;j<ch.Width;j++)skins[ch.Node].SetBlendShapeWeight(j,Mathf.Lerp(Value(ch,a,j),Value(ch,b,j),u)*100f);
                else if(ch.Path==1){Quaternion from=new Quaternion(Value(ch,a,0),Value(ch,a,1),Value(ch,a,2),Value(ch,a,3));Quaternion to=new Quaternion(Value(ch,b,0),Value(ch,b,1),Value(ch,b,2),Value(ch,b,3));t.localRotation=Quaternion.Slerp(from,to,u);}
                else{Vector3 from=new Vector3(Value(ch,a,0),Value(ch,a,1),Value(ch,a,2)),to=new Vector3(Value(ch,b,0),Value(ch,b,1),Value(ch,b,2));if(ch.Path==0)t.localPosition=Vector3.Lerp(from,to,u);else t.localScale=Vector3.Lerp(from,to,u);}}
            // During a transition each node moves from the snapshot toward the freshly sampled
            // pose by w; after it ends the sampled pose is used unchanged.
            if(w<1f)for(int i=0;i<Nodes.Length;i++){Transform t=Nodes[i];t.localPosition=Vector3.Lerp(previousPositions[i],t.localPosition,w);t.localRotation=Quaternion.Slerp(previousRotations[i],t.localRotation,w);t.localScale=Vector3.Lerp(previousScales[i],t.localScale,w);if(skins[i])for(int j=0;j<previousWeights[i].Length;j++)skins[i].SetBlendShapeWeight(j,Mathf.Lerp(previousWeights[i][j],skins[i].GetBlendShapeWeight(j),w));}
        }
        // Samples the given phase directly, ignoring any transition blend in progress.
        internal void SampleNetworkBase(float phase) { float saved=blendDuration; try { blendDuration=0f; Sample(phase); } finally { blendDuration=saved; } }
    }
}
