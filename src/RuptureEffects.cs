/*
 * Builds and animates the visual effects of up to three ground ruptures around a guardian model:
 * glowing terrain-fitted warning lines, rock spires that rise and sink back, flying stone chips,
 * camera-facing dust puffs, and glowing glyphs with point lights at both hands. Build turns one
 * RupturePattern into a burst slot holding its own warning mesh, inactive stone and chip objects,
 * and per-vertex base colour, reveal time and expiry. Apply is then called each frame with the
 * current time; it recolours each warning mesh, places spires and chips, and rebuilds the shared
 * spray and dust meshes from scratch. All geometry passes through one set of shared scratch lists
 * that Reset empties, so each mesh must be uploaded before the next Reset. Apply does nothing
 * until Show activates the root, and Clear or Dispose destroys what the bursts own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random=System.Random;

namespace LeylineGuardian
{
    /// <summary>
    /// Owns the meshes, materials, texture and GameObjects it creates; the stone material is taken
    /// from the model and is never destroyed here.
    /// </summary>
    internal sealed class RuptureEffects : IDisposable
    {
        /// <summary>
        /// glow is the additive material shared by every warning mesh and the spray mesh; root
        /// parents all effect objects and stays inactive until Show.
        /// </summary>
        GuardianModel model; GameObject root; Material glow; Mesh spray; MeshRenderer sprayRenderer;
        Mesh dust; Material dustMaterial; Texture2D dustTexture; MeshRenderer dustRenderer;
        /// <summary>
        /// Position is the spire's rest point, Height sets how deep it sinks, Delay is seconds
        /// after the burst's eruption, and Phase sets the direction of its dust wisps.
        /// </summary>
        class Piece { internal Transform Transform; internal Mesh Mesh; internal Vector3 Position; internal float Phase; internal float Height, Delay; internal bool Scattered; }
        /// <summary>
        /// Position is the launch point, Velocity the launch velocity, Spin degrees per second
        /// about each axis, and Lifetime the seconds the chip stays visible.
        /// </summary>
        class Chip { internal Transform Transform; internal Mesh Mesh; internal Vector3 Position, Velocity, Spin; internal float Delay, Lifetime; }
        /// <summary>
        /// Base, Animated, Progress and Expiry are parallel arrays with one entry per warning-mesh
        /// vertex; Animated is rewritten by each Apply.
        /// </summary>
        class Burst { internal GameObject Root; internal Vector3 Origin; internal Mesh Warning; internal MeshRenderer Renderer; internal Color[] Base, Animated; internal float[] Progress, Expiry;
            internal readonly List<Piece> Stones = new List<Piece>(); internal readonly List<Chip> Chips = new List<Chip>(); }
        /// <summary>
        /// Slots are indexed the same way as RuptureRules.Marks and Eruptions. The scratch lists
        /// grow in step, one entry per vertex, through Quad.
        /// </summary>
        readonly Burst[] bursts = new Burst[3]; readonly List<Vector3> vertices = new List<Vector3>(); readonly List<Color> colors = new List<Color>();
        readonly List<int> triangles = new List<int>(); readonly List<float> progress = new List<float>(); readonly List<float> expiry=new List<float>(); readonly List<Vector2> textureUV=new List<Vector2>();
        /// <summary>
        /// Stamped into the expiry list for every quad added while it is set; AddStone sets it to a
        /// stone's delay and then returns it to 0.
        /// </summary>
        float warningDelay;
        readonly Light[] fistLights = new Light[2];
        internal int VisibleSpikes { get; private set; }
        internal int VisibleScatterSpikes { get; private set; }
        internal int VisibleDebris { get; private set; }
        internal int DustQuads { get; private set; }
        internal int GroundMagicVertices { get; private set; }
        /// <summary>
        /// Counts the vertices across all filled slots.
        /// </summary>
        internal int WarningVertices { get{ int n=0; foreach(Burst b in bursts) if(b!=null) n+=b.Warning.vertexCount; return n; } }
        internal Transform Root { get { return root.transform; } }
        /// <summary>
        /// Reads the renderer state left by the last Apply.
        /// </summary>
        internal bool WarningVisible { get { foreach(Burst b in bursts) if(b!=null && b.Renderer.enabled) return true; return false; } }
        internal bool WarningVisibleForBurst(int index){ return bursts[index]!=null && bursts[index].Renderer.enabled; }
        /// <summary>
        /// Lane geometry is the only geometry with Expiry exactly 0, so this checks whether any of
        /// it was lit by the last Apply.
        /// </summary>
        internal bool LaneWarningVisibleForBurst(int index){ Burst b=bursts[index]; if(b==null) return false; for(int i=0;i<b.Animated.Length;i++) if(b.Expiry[i]==0f && b.Animated[i].a>.001f) return true; return false; }
        /// <summary>
        /// Scattered-stone marks carry their stone's delay as Expiry, so a match within .00001
        /// selects the marks of stones with that delay.
        /// </summary>
        internal bool ScatterWarningVisibleForBurst(int index,float delay){ Burst b=bursts[index]; if(b==null) return false; for(int i=0;i<b.Animated.Length;i++) if(Mathf.Abs(b.Expiry[i]-delay)<.00001f && b.Animated[i].a>.001f) return true; return false; }
        /// <summary>
        /// A stroke counts as covered when a stone sits within about .032 units (squared distance
        /// .001) of its last point. Strokes shorter than six points are skipped, so a pattern with
        /// none of them returns true.
        /// </summary>
        internal bool BranchTipsCovered(RupturePattern pattern,int index){ Burst b=bursts[index]; if(b==null) return false; foreach(RupturePattern.Stroke stroke in pattern.Strokes){ if(stroke.Points.Length<6) continue; bool found=false; foreach(Piece piece in b.Stones) if((piece.Position-stroke.Points[stroke.Points.Length-1]).sqrMagnitude<.001f){ found=true; break; } if(!found) return false; } return true; }
        /// <summary>
        /// Warning vertices are stored relative to the burst root, so each one is transformed back
        /// to world space.
        /// </summary>
        internal IEnumerable<Vector3> WarningPoints() {
            foreach (Burst b in bursts) if (b != null)
                foreach (Vector3 point in b.Warning.vertices) yield return b.Root.transform.TransformPoint(point);
        }
        internal RuptureEffects(GuardianModel guardian)
        {
            model=guardian; root=new GameObject("Guardian Leyline Rupture effects"); root.transform.SetParent(model.transform,false);
            // Falls back to Sprites/Default when the legacy particle shader is not found.
            glow=new Material(Shader.Find("Legacy Shaders/Particles/Additive")??Shader.Find("Sprites/Default")); if(glow.HasProperty("_TintColor")) glow.SetColor("_TintColor",Color.white);
            spray=new Mesh { name="Rupture fractured magic and palm inscriptions" }; spray.MarkDynamic();
            root.AddComponent<MeshFilter>().sharedMesh=spray; sprayRenderer=root.AddComponent<MeshRenderer>(); sprayRenderer.sharedMaterial=glow;
            sprayRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; sprayRenderer.receiveShadows=false;
            // Alpha falls off radially with a Perlin fleck: the centre pixels get almost 1 times a
            // fleck between .7 and 1, while a pixel at u=1 (the edge midpoint) or beyond, such as
            // a corner where distanceSquared is about 2, gets 0.
            dustTexture=new Texture2D(32,32,TextureFormat.RGBA32,false){ name="Soft irregular earth dust", wrapMode=TextureWrapMode.Clamp };
            Color[] dustPixels=new Color[32*32];
            for(int y=0;y<32;y++) for(int x=0;x<32;x++){ float u=(x-15.5f)/15.5f,v=(y-15.5f)/15.5f,distanceSquared=u*u+v*v;
                float fleck=.7f+.3f*Mathf.PerlinNoise(x*.21f+1.7f,y*.21f+4.3f);
                dustPixels[y*32+x]=new Color(1,1,1,Mathf.Pow(Mathf.Max(0,1-distanceSquared),2)*fleck); }
            // No mipmaps, and the pixel copy is released, so the texture can no longer be read or
            // rewritten from script.
            dustTexture.SetPixels(dustPixels); dustTexture.Apply(false,true);
            dustMaterial=new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default")); dustMaterial.mainTexture=dustTexture;
            if(dustMaterial.HasProperty("_TintColor")) dustMaterial.SetColor("_TintColor",Color.white);
            dust=new Mesh { name="Rupture rising dirt puffs" }; dust.MarkDynamic(); GameObject d=new GameObject("Eruption dust"); d.transform.SetParent(root.transform,false);
            d.AddComponent<MeshFilter>().sharedMesh=dust; dustRenderer=d.AddComponent<MeshRenderer>(); dustRenderer.sharedMaterial=dustMaterial;
            dustRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; dustRenderer.receiveShadows=false;
            InitializeCasting();
            // Starting inactive makes Apply return early until Show is called.
            root.SetActive(false);
        }
        /// <summary>
        /// Returns a value from min up to, but not including, max.
        /// </summary>
        static float Range(Random random,float min,float max){ return Mathf.Lerp(min,max,(float)random.NextDouble()); }
        /// <summary>
        /// Zeroing warningDelay here makes every later quad expire at the eruption unless AddStone
        /// sets a delay.
        /// </summary>
        void Reset(){ vertices.Clear(); colors.Clear(); triangles.Clear(); progress.Clear(); expiry.Clear(); warningDelay=0f; textureUV.Clear(); }
        /// <summary>
        /// Converts the world-space corners into space's local frame and adds them to the parallel
        /// lists. Triangles a-b-c and a-c-d cover the full texture.
        /// </summary>
        void Quad(Transform space,Vector3 a,Vector3 b,Vector3 c,Vector3 d,Color color,float reveal=0)
        {
            int i=vertices.Count;
            Vector3[] points={a,b,c,d};
            foreach(Vector3 p in points){ vertices.Add(space.InverseTransformPoint(p)); colors.Add(color); progress.Add(reveal); expiry.Add(warningDelay); }
            textureUV.AddRange(new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)});
            triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3});
        }
        /// <summary>
        /// width is a half-width, so the strip is 2*width across, offset perpendicular to both
        /// normal and the segment. With fit, each corner is snapped on its own to ground height
        /// plus .18 where GroundPoint finds ground; otherwise it keeps its given height.
        /// </summary>
        void Line(Transform space,Vector3 a,Vector3 b,float width,Color color,Vector3 normal,float reveal=0,RupturePattern fit=null)
        {
            Vector3 side=Vector3.Cross(normal,b-a).normalized*width; Vector3 a0=a-side,a1=a+side,b1=b+side,b0=b-side;
            Vector3 result;
            if(fit!=null){
                if(fit.GroundPoint(a0,out result)) a0.y=result.y+.18f; if(fit.GroundPoint(a1,out result)) a1.y=result.y+.18f;
                if(fit.GroundPoint(b1,out result)) b1.y=result.y+.18f; if(fit.GroundPoint(b0,out result)) b0.y=result.y+.18f;
            }
            Quad(space,a0,a1,b1,b0,color,reveal);
        }
        /// <summary>
        /// Clearing first lets the vertex count shrink without the old triangles pointing past the
        /// new vertex array.
        /// </summary>
        void Upload(Mesh mesh){ mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetUVs(0,textureUV); mesh.SetTriangles(triangles,0); mesh.RecalculateBounds(); }
        /// <summary>
        /// Draws each segment as two half-strips that meet at the centre line. The centre is opaque
        /// and the outer edges are transparent, which gives a soft falloff across the width.
        /// </summary>
        void Ribbon(Transform space,Vector3[] points,float width,Color color,RupturePattern fit)
        {
            for(int index=0;index<points.Length-1;index++){
                // The offset at each end is taken from the neighbouring points, clamped at the
                // stroke ends, so adjacent segments share an edge direction and join without gaps.
                Vector3 previous=Vector3.Cross(Vector3.up,points[index+1]-points[Mathf.Max(0,index-1)]).normalized*width;
                Vector3 next=Vector3.Cross(Vector3.up,points[Mathf.Min(points.Length-1,index+2)]-points[index]).normalized*width;
                // Segment 2 of a six-point stroke reveals at 2/5*.35 = .14 s after the mark.
                Vector3 start=points[index]+Vector3.up*.18f,end=points[index+1]+Vector3.up*.18f; float reveal=(float)index/Mathf.Max(1,points.Length-1)*.35f;
                for(int side=0;side<2;side++){
                    Vector3 a=side==0?start-previous:start,b=side==0?start:start+previous,c=side==0?end:end+next,d=side==0?end-next:end;
                    Vector3 result;
                    if(fit.GroundPoint(a,out result)) a.y=result.y+.18f; if(fit.GroundPoint(b,out result)) b.y=result.y+.18f;
                    if(fit.GroundPoint(c,out result)) c.y=result.y+.18f; if(fit.GroundPoint(d,out result)) d.y=result.y+.18f;
                    int first=vertices.Count; Quad(space,a,b,c,d,color,reveal);
                    // The outer corners are a and d on side 0 and b and c on side 1, so those are
                    // the ones made transparent.
                    Color clear=color; clear.a=0; colors[first+(side==0?0:1)]=clear; colors[first+(side==0?3:2)]=clear;
                }
            }
        }
        /// <summary>
        /// Builds a closed rock of 6 rings of 10 vertices plus a peak. The same seed always yields
        /// the same shape, and the lowest ring is at -.16*height, so the base sits below the pivot.
        /// </summary>
        static Mesh Spire(float width,float height,int seed)
        {
            Random random=new Random(seed); List<Vector3> points=new List<Vector3>(); List<Vector2> uv=new List<Vector2>(); List<int> triangles=new List<int>();
            float[] radii={.67f,.92f,.98f,.82f,.52f,.16f}; float[] heights={-.16f,.10f,.30f,.51f,.72f,.91f};
            float phase=Range(random,0,6.28f),asymmetry=Range(random,.68f,1.03f),u=Range(random,0,5),v=Range(random,0,5);
            float lean=Range(random,-.35f,.35f)*width,twist=Range(random,-.28f,.28f)*width;
            // Segment 9 repeats the angle of segment 0 so that the seam gets its own UV.
            for(int row=0;row<6;row++) for(int segment=0;segment<=9;segment++){
                // Lean and twist shift each ring by row/5 of their full amount, so the rock bends
                // progressively toward the top.
                float angle=(segment%9)*Mathf.PI*2/9;
                float weathering=.13f*Mathf.Sin(angle*3+row*1.7f+phase)+.07f*Mathf.Sin(angle*5-row*.9f+phase*2);
                float radius=width*radii[row]*(1+weathering);
                float stoneHeight=height*(heights[row]+(row==0?0:.055f*Mathf.Sin(angle*2+phase+row)));
                points.Add(new Vector3(Mathf.Cos(angle)*radius+lean*row/5,stoneHeight,Mathf.Sin(angle)*radius*asymmetry+twist*row/5));
                uv.Add(new Vector2(u+segment/9f*Mathf.PI*2*width*.8f,v+stoneHeight*.8f));
                // Each ring starts at index row*10. For row 1, segment 0, this gives the triangles
                // 0,10,1 and 1,10,11.
                if(row>0 && segment<9){ int i=row*10+segment; int j=i-10; triangles.AddRange(new[]{j,i,j+1,j+1,i,i+1}); }
            }
            // peak is 60, just past the 6×10 ring vertices, and the cap fans from top-ring indices
            // 50 to 59 to it.
            int peak=points.Count;
            points.Add(new Vector3(lean+width*.12f,height*1.2f,twist-width*.08f)); uv.Add(new Vector2(u+width*2.3f,v+height*.8f));
            for(int segment=0;segment<9;segment++){ int i=50+segment; triangles.AddRange(new[]{i,peak,i+1}); }
            Mesh mesh=new Mesh { name="Rounded weathered rupture rock with chipped peak" };
            mesh.SetVertices(points); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Adds one inactive spire, three inactive chips, and the stone's warning marks to the
        /// shared lists. It draws on the burst's shared Random, so its results depend on every
        /// earlier call.
        /// </summary>
        void AddStone(Burst b,Vector3 center,float delay,bool scattered,int salt,int seed,Random random,RupturePattern pattern)
        {
            // The ring and sign quads below inherit this delay as their expiry.
            warningDelay=delay;
            GameObject stone=new GameObject("Rupture stone spire"); stone.transform.SetParent(b.Root.transform,false);
            // Mixing the salt and the stone count into the seed gives each spire a distinct shape.
            float width=Range(random,.30f,.49f),height=Range(random,.92f,1.55f); Mesh mesh=Spire(width,height,seed+salt*73+b.Stones.Count*127);
            stone.AddComponent<MeshFilter>().sharedMesh=mesh; stone.AddComponent<MeshRenderer>().sharedMaterial=model.Asset.Materials[0];
            // Stays hidden until Apply activates it during its rise window.
            stone.transform.rotation=Quaternion.Euler(Range(random,-8,8),Range(random,0,360),Range(random,-8,8)); stone.SetActive(false);
            b.Stones.Add(new Piece{Transform=stone.transform,Mesh=mesh,Position=center,Height=height,Delay=delay,Scattered=scattered,Phase=Range(random,0,6.28f)});

            // Three chips per stone are launched .025 s apart, with a horizontal speed of 1.2 to
            // 3.8 and an upward speed of 3 to 5.1.
            for(int chipIndex=0;chipIndex<3;chipIndex++){
                GameObject gameObject=new GameObject("Ejected stone chip"); gameObject.transform.SetParent(b.Root.transform,false);
                Mesh chipMesh=Spire(Range(random,.055f,.13f),Range(random,.09f,.22f),seed+salt*431+chipIndex*179);
                gameObject.AddComponent<MeshFilter>().sharedMesh=chipMesh; gameObject.AddComponent<MeshRenderer>().sharedMaterial=model.Asset.Materials[0];
                float angle=Range(random,0,6.28f), speed=Range(random,1.2f,3.8f);
                b.Chips.Add(new Chip{Transform=gameObject.transform,Mesh=chipMesh,Position=center+Vector3.up*.08f,Velocity=new Vector3(Mathf.Sin(angle)*speed,Range(random,3,5.1f),Mathf.Cos(angle)*speed),
                    Spin=new Vector3(Range(random,-300,300),Range(random,-300,300),Range(random,-300,300)),Delay=delay+chipIndex*.025f,Lifetime=Range(random,.7f,1.1f)});
                gameObject.SetActive(false);
            }
            // Five chords of .72 rad each, spaced 2π/5 ≈ 1.26 rad apart, leave gaps in a ring just
            // outside the spire's width. They are ground-fitted and revealed .18 s after the mark.
            float ringRadius=.36f+width;
            for(int point=0;point<5;point++){
                float a=point*Mathf.PI*2/5+.25f,b0=a+.72f;
                Vector3 p0=center+new Vector3(Mathf.Sin(a)*ringRadius,.18f,Mathf.Cos(a)*ringRadius),p1=center+new Vector3(Mathf.Sin(b0)*ringRadius,.18f,Mathf.Cos(b0)*ringRadius);
                Line(b.Root.transform,p0,p1,.015f,new Color(.8f,.25f,1.2f,.50f),Vector3.up,.18f,pattern);
            }
            {
                // The upright sign lines span .67 to 1.17 above the stone with two diagonals from
                // its middle. They face along Z and are not ground-fitted. A reveal of -.18 shows
                // them from .18 s after the mark and fades them out after the stone's delay.
                Vector3 sign=center+Vector3.up*.95f;
                Line(b.Root.transform,sign-Vector3.up*.28f,sign+Vector3.up*.22f,.014f,new Color(.9f,.35f,1.5f,.60f),Vector3.forward,-.18f);
                Line(b.Root.transform,sign,sign+new Vector3(-.18f,.17f,0),.014f,new Color(.9f,.35f,1.5f,.60f),Vector3.forward,-.18f);
                Line(b.Root.transform,sign,sign+new Vector3(.18f,.17f,0),.014f,new Color(.9f,.35f,1.5f,.60f),Vector3.forward,-.18f);
                warningDelay=0f;
            }
        }
        /// <summary>
        /// Fills slot burst from the pattern. An empty pattern leaves the slot as it was.
        /// </summary>
        internal void Build(RupturePattern pattern,int burst,int seed)
        {
            if(pattern.Strokes.Count==0) return; Random random=new Random(seed); Burst b=new Burst(); bursts[burst]=b;
            // The root sits at the first stroke point, and Quad stores vertices relative to that
            // root.
            b.Origin=pattern.Strokes[0].Points[0];
            b.Root=new GameObject("Rupture warning and spires "+burst); b.Root.transform.SetParent(root.transform,false);
            b.Root.transform.position=b.Origin; b.Root.transform.rotation=Quaternion.identity;
            b.Warning=new Mesh { name="Terrain fitted branching rupture warning" }; b.Root.AddComponent<MeshFilter>().sharedMesh=b.Warning;
            b.Renderer=b.Root.AddComponent<MeshRenderer>(); b.Renderer.sharedMaterial=glow;
            b.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; b.Renderer.receiveShadows=false;
            // Empties the scratch lists so that only this burst's geometry is uploaded.
            Reset();
            foreach(RupturePattern.Stroke stroke in pattern.Strokes){
                // A wide faint ribbon under a narrow brighter one, topped by a thin core line per
                // segment.
                Ribbon(b.Root.transform,stroke.Points,.78f,new Color(.27f,.045f,.8f,.14f),pattern);
                Ribbon(b.Root.transform,stroke.Points,.14f,new Color(.65f,.16f,1.15f,.42f),pattern);
                for(int index=0;index<stroke.Points.Length-1;index++){
                    Vector3 start=stroke.Points[index]+Vector3.up*.18f,end=stroke.Points[index+1]+Vector3.up*.18f;
                    float reveal=(float)index/Mathf.Max(1,stroke.Points.Length-1)*.35f;
                    Line(b.Root.transform,start,end,.014f,new Color(.9f,.48f,1.35f,.58f),Vector3.up,reveal,pattern);
                }
            }
            {
                // Lane rocks are built before scattered ones from the same Random, so reordering
                // these loops changes every shape and placement.
                for(int index=0;index<pattern.LaneRocks.Count;index++) AddStone(b,pattern.LaneRocks[index],0,false,index,seed,random,pattern);
                for(int index=0;index<pattern.Scattered.Count;index++){
                    RupturePattern.Spike stone=pattern.Scattered[index]; AddStone(b,stone.Position,stone.Delay,true,200+index,seed,random,pattern);
                }
                // Base keeps the authored colours; Apply scales copies of them into Animated every
                // frame.
                Upload(b.Warning); b.Base=colors.ToArray(); b.Animated=new Color[b.Base.Length];
                b.Progress=progress.ToArray(); b.Expiry=expiry.ToArray();
            }
        }
        /// <summary>
        /// time is compared with RuptureRules.Marks and Eruptions for each slot. patterns must be
        /// indexable by the slot index for each filled slot.
        /// </summary>
        internal void Apply(RupturePattern[] patterns,float time)
        {
            if(!root.activeSelf) return;
            VisibleSpikes=0; VisibleScatterSpikes=0; VisibleDebris=0; DustQuads=0; Reset();
            // The casting glyphs are drawn first so that CastingVertices can be subtracted from
            // the shared vertex count afterwards.
            DrawCasting(patterns,time);
            for(int index=0;index<3;index++){
                // Age is measured from the slot's mark and elapsed from its eruption. flash pulses
                // between .7 and .95.
                Burst b=bursts[index]; if(b==null) continue; b.Root.transform.position=b.Origin; b.Root.transform.rotation=Quaternion.identity;
                float age=time-RuptureRules.Marks[index],elapsed=time-RuptureRules.Eruptions[index]; float flash=.7f+.25f*Mathf.Sin(age*12)*Mathf.Sin(age*12);
                float emerge=elapsed<0 ? flash : 0; bool warningActive=false;
                for(int i=0;i<b.Base.Length;i++){
                    // Only vertices with a negative Progress fade; they are scaled by 1-Ease over
                    // the window from .06 s before to .18 s after eruption plus Expiry. Every
                    // other vertex keeps a scale of 1.
                    Color color=b.Base[i]; float revealScale=b.Progress[i]<0 ? 1-RuptureRules.Ease(-.06f,.18f,elapsed-b.Expiry[i]) : 1;
                    // A vertex is lit only after its reveal time has passed and before eruption
                    // plus its Expiry. Lane geometry has Expiry 0 and goes dark at the eruption,
                    // while scattered-stone marks stay until their own delayed spire rises, and
                    // fist glyphs until their fade ends .18 s later. The .00001 margin makes the
                    // cutoff land exactly on the eruption frame.
                    color.a *= age>=Mathf.Abs(b.Progress[i]) && time+.00001f<RuptureRules.Eruptions[index]+b.Expiry[i]+(b.Progress[i]<0 ? .18f : 0) ? flash*revealScale : 0; b.Animated[i]=color; if(color.a>.001f) warningActive=true;
                }
                // The renderer is switched off when no vertex exceeds .001 alpha.
                b.Warning.colors=b.Animated; b.Renderer.enabled=warningActive;
                foreach(RupturePattern.Stroke stroke in patterns[index].Strokes){
                    for(int segment=0;segment<stroke.Points.Length-1;segment++){
                        // Strikes run only before the eruption, and a segment joins once age
                        // reaches segment/Length*.35 s.
                        if(elapsed>=0 || age<(float)segment/stroke.Points.Length*.35f) continue;
                        // A pulse between 0 and 1 that travels along the stroke. It raises, widens
                        // and brightens the line, and these lines go into the spray mesh without
                        // ground fitting.
                        float strike=Mathf.Pow(.5f+.5f*Mathf.Sin(segment*.48f-time*11f+index*1.7f),4);
                        Vector3 from=stroke.Points[segment]+Vector3.up*(.22f+.10f*strike),to=stroke.Points[segment+1]+Vector3.up*(.22f+.10f*strike);
                        Line(root.transform,from,to,.018f+.028f*strike,new Color(.8f,.25f,1.4f,emerge*strike*.62f),Vector3.up);
                    }
                }
                foreach(Piece stone in b.Stones){
                    // Each spire is shown for 1.12 s starting at eruption plus its delay.
                    float local=time-(RuptureRules.Eruptions[index]+stone.Delay); bool active=local>=0 && local<1.12f; stone.Transform.gameObject.SetActive(active);
                    if(!active) continue; VisibleSpikes++; if(stone.Scattered) VisibleScatterSpikes++;
                    // At local .06, SmoothStep gives .5, so before the Ease term reduces it the
                    // spire sits .5*1.25*height below rest, e.g. .75 for a height of 1.2. At local
                    // .12 or later, rise reaches the Ease factor.
                    float rise=Mathf.SmoothStep(0,1,local/.12f)*(1-RuptureRules.Ease(.52f,1.12f,local));
                    stone.Transform.position=stone.Position-Vector3.up*((1-rise)*stone.Height*1.25f);
                }
                foreach(Chip chip in b.Chips){
                    float local=time-(RuptureRules.Eruptions[index]+chip.Delay);
                    // Ballistic flight under gravity 9.8. A chip is hidden before launch, after
                    // its lifetime, or once it drops .04 below its launch height.
                    Vector3 position=chip.Position+chip.Velocity*local-Vector3.up*(4.9f*local*local); bool active=local>=0 && local<chip.Lifetime && position.y>chip.Position.y-.04f;
                    // A falling chip low enough to land is hidden once it comes within .03 of the
                    // ground found under it.
                    if(active && chip.Velocity.y-9.8f*local<0 && position.y<chip.Position.y+.65f && patterns[index].GroundPoint(position,out Vector3 ground) && position.y<ground.y+.03f) active=false;
                    chip.Transform.gameObject.SetActive(active);
                    if(active){ VisibleDebris++; chip.Transform.position=position; chip.Transform.rotation=Quaternion.Euler(chip.Spin*local);
                        // Shrinks to nothing over the final .18 s of its lifetime.
                        chip.Transform.localScale=Vector3.one*(1-RuptureRules.Ease(chip.Lifetime-.18f,chip.Lifetime,local)); }
                }
            }
            // Soft wisps rise from the stone bases during the eruption and
            // expand outward. Vertex colours fade each wisp within its duration.
            GroundMagicVertices=vertices.Count-CastingVertices;
            // The spray mesh now holds the casting glyphs plus the strike lines and is hidden when
            // empty.
            Upload(spray); sprayRenderer.enabled=vertices.Count>0;
            // The scratch lists are reused for the dust mesh, so the spray upload must come first.
            Reset();
            Camera camera=Camera.main;
            // Without a main camera, the billboards face along world Z.
            Vector3 cameraRight=camera!=null ? camera.transform.right : Vector3.right;
            Vector3 cameraUp=camera!=null ? camera.transform.up : Vector3.up;
            for(int burstIndex=0;burstIndex<3;burstIndex++){
                Burst burst=bursts[burstIndex]; if(burst==null) continue;
                float local=time-RuptureRules.Eruptions[burstIndex];
                // A slot contributes dust only during the 1.55 s after its eruption.
                if(local<0 || local>1.55f) continue;
                foreach(Piece stone in burst.Stones)
                    for(int wisp=0;wisp<2;wisp++){
                        // Two wisps per stone, the second starting .045 s later and 2.3 rad
                        // around.
                        float wispAge=time-(RuptureRules.Eruptions[burstIndex]+stone.Delay+wisp*.045f);
                        if(wispAge<0 || wispAge>1.05f) continue;
                        // At wispAge .5 the wisp is .53 out, .43 up and .485 half-wide.
                        float angle=stone.Phase+wisp*2.3f, radius=.18f+wispAge*.70f, width=.20f+wispAge*.57f;
                        Vector3 puff=stone.Position+new Vector3(Mathf.Sin(angle)*radius,.12f+wispAge*.62f,Mathf.Cos(angle)*radius);
                        float alpha=(1-RuptureRules.Ease(.15f,1.05f,wispAge))*.30f;
                        Quad(root.transform,puff-cameraRight*width-cameraUp*width*.65f,puff+cameraRight*width-cameraUp*width*.65f,
                            puff+cameraRight*width+cameraUp*width*.65f,puff-cameraRight*width+cameraUp*width*.65f,
                            new Color(.28f,.24f,.19f,alpha));
                        DustQuads++;
                    }
            }
            // Dust quads map the full soft texture, and the renderer is hidden when there are
            // none.
            Upload(dust); dustRenderer.enabled=DustQuads>0;
        }
        internal void Show(){ root.SetActive(true); }
        /// <summary>
        /// Destroying b.Root also destroys its stone and chip child objects; their meshes are
        /// destroyed separately since they are not owned by the GameObjects.
        /// </summary>
        internal void Clear()
        {
            root.SetActive(false); VisibleSpikes=0; VisibleScatterSpikes=0; VisibleDebris=0; DustQuads=0; GroundMagicVertices=0; spray.Clear(); dust.Clear();
            ClearCasting();
            for(int index=0;index<3;index++){
                Burst b=bursts[index]; if(b==null) continue; b.Root.SetActive(false);
                foreach(Piece stone in b.Stones) Object.Destroy(stone.Mesh); foreach(Chip chip in b.Chips) Object.Destroy(chip.Mesh);
                Object.Destroy(b.Warning); Object.Destroy(b.Root); bursts[index]=null;
            }
        }
        /// <summary>
        /// Clear runs first so that the per-burst objects are released before the shared assets
        /// they render with.
        /// </summary>
        public void Dispose(){ Clear(); DisposeCasting(); Object.Destroy(spray); Object.Destroy(dust); Object.Destroy(dustMaterial); Object.Destroy(dustTexture); Object.Destroy(glow); Object.Destroy(root); }

        // Hand casting warning: an arcane glyph is drawn at each fist together
        // with a point light, fading in and out over the cast. The glyph
        // geometry is stamped into the shared spray mesh.
        internal int CastingVertices { get; private set; }
        internal int CastingStreamVertices { get { return 0; } }
        /// <summary>
        /// The casting fade value set by the last DrawCasting and zeroed by ClearCasting.
        /// </summary>
        internal float WardCharge { get; private set; }
        /// <summary>
        /// The sum of both fist lights' intensities, so it peaks at 1 when WardCharge is 1.
        /// </summary>
        internal float CastingLight { get { return fistLights[0].intensity+fistLights[1].intensity; } }
        /// <summary>
        /// Creates one dim violet point light per fist, without shadows, at zero intensity until
        /// DrawCasting sets it.
        /// </summary>
        void InitializeCasting()
        {
            for(int index = 0; index < 2; index++)
            {
                GameObject go = new GameObject("Fist ward light " + index); go.transform.SetParent(root.transform, false);
                Light light = go.AddComponent<Light>(); light.type = LightType.Point;
                light.color = new Color(.61f, .26f, 1f); light.range = 1.7f; light.shadows = LightShadows.None;
                light.intensity = 0f; fistLights[index] = light;
            }
        }
        // World frame of a fist's arcane array: the centre is a fixed point in
        // hand space, right and up span the glyph plane, normal faces outward.
        internal static void CastingFrame(Transform hand, out Vector3 center, out Vector3 right, out Vector3 up, out Vector3 normal)
        {
            // Offset in hand space, so the glyph follows the hand's rotation and scale.
            center = hand.TransformPoint(new Vector3(0f, -.82f, .13f));
            right = hand.right; up = hand.forward; normal = -hand.up;
        }
        /// <summary>
        /// Draws a faint halo 3.6 times as wide at .13 alpha under a bright core, both through the
        /// shared lists.
        /// </summary>
        void CastLine(Vector3 a, Vector3 b, float width, float alpha, Vector3 normal)
        {
            Line(root.transform, a, b, width * 3.6f, new Color(.35f, .08f, .85f, alpha * .13f), normal);
            Line(root.transform, a, b, width, new Color(.98f, .45f, 1.45f, alpha), normal);
        }
        /// <summary>
        /// Adds both fists' glyphs to the shared lists and records how many vertices they took.
        /// </summary>
        void DrawCasting(RupturePattern[] patterns, float time)
        {
            int before = vertices.Count;
            // The charge fades in between 1.2 s and 2.15 s and out between
            // 3.75 s and 4.25 s.
            WardCharge = RuptureRules.Ease(RuptureRules.WardChargeStart, RuptureRules.WardChargeReady, time) * (1 - RuptureRules.Ease(RuptureRules.WardFadeStart, RuptureRules.WardFadeEnd, time));
            for(int index = 0; index < 2; index++)
            {
                // Index 0 is Hand.L and index 1 is Hand.R.
                Transform hand = model.Find("Hand." + (index == 0 ? "L" : "R"));
                Vector3 center, right, up, normal; CastingFrame(hand, out center, out right, out up, out normal);
                // The lights follow the fists every call, even when the glyph is skipped below.
                fistLights[index].transform.position = center; fistLights[index].intensity = WardCharge * .5f;
                if(WardCharge <= .002f) continue;
                float alpha = WardCharge * .45f;
                // A vertical stroke with a chevron above and one below,
                // ringed by four short arcs.
                CastLine(center - up * .27f, center + up * .27f, .018f, alpha, normal);
                CastLine(center - right * .2f, center + up * .16f, .015f, alpha, normal);
                CastLine(center + up * .16f, center + right * .2f, .015f, alpha, normal);
                CastLine(center - up * .07f - right * .16f, center - up * .2f, .013f, alpha, normal);
                CastLine(center - up * .2f, center - up * .07f + right * .16f, .013f, alpha, normal);
                // Each arc starts at segment*1.57 rad and covers 8 steps of .12 rad. The arcs lie
                // on an ellipse .49 by .37, which leaves gaps of about .61 rad.
                for(int segment = 0; segment < 4; segment++)
                {
                    Vector3 previous = Vector3.zero;
                    for(int step = 0; step <= 8; step++)
                    {
                        float angle = segment * 1.57f + step * .12f;
                        Vector3 p = center + right * Mathf.Cos(angle) * .49f + up * Mathf.Sin(angle) * .37f;
                        if(step > 0) CastLine(previous, p, .010f, alpha * .7f, normal);
                        previous = p;
                    }
                }
            }
            // Every CastLine adds 8 vertices, so a fist with 5 strokes and 32 arc pieces adds 296,
            // and both fists add 592.
            CastingVertices = vertices.Count - before;
        }
        void ClearCasting()
        {
            // Lights are dimmed here because Apply stops updating them while the root is inactive.
            CastingVertices = 0; WardCharge = 0f;
            foreach(Light light in fistLights) light.intensity = 0f;
        }
        void DisposeCasting() { }
    }
}
