/*
 * Builds and places a per-frame procedural spell effect. UltimateEffects rebuilds one additive
 * mesh each call from glowing ribbons, arcs, fans and a rippling orb laid out on a centre and two
 * axes, plus bolt trails and impact bursts read from an UltimateAttack. UltimateTracking supplies
 * that centre and those axes by easing a point offset from the owner toward the target, and it
 * moves the twelve fragment stones along with it; Begin seeds its state before Apply runs.
 * UltimateFinaleLock reads a per-frame confidence flag to release or cancel the held finale, and
 * maps real time to the time the visuals should show.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace LeylineGuardian
{
    internal struct GuardianFootfall { internal float Time; internal int Side; }

    /// <summary>
    /// Apply shows an impact only while age minus Time lies within its lifetime, so Time is on the
    /// same clock as the effect age. An Id equal to UltimateRules.Shots marks the final shot, which
    /// gets the larger and longer burst.
    /// </summary>
    internal struct UltimateImpact
    {
        internal Vector3 Position, Normal;
        internal float Time;
        internal int Id;
    }

    internal sealed class UltimateEffects
    {
        internal int VertexCount { get { return mesh.vertexCount; } }
        internal bool Visible { get { return renderer.enabled; } }
        internal float OrbRadius { get; private set; }
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly MeshRenderer renderer;
        private readonly Light light;
        private readonly Transform[] stones = new Transform[12];
        /// <summary>
        /// These buffers are reused and cleared at the start of every Apply, so no geometry carries
        /// over between frames; vertices and colors grow in lockstep, one entry each per Vertex
        /// call.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>(30000);
        private readonly List<Color> colors = new List<Color>(30000);
        private readonly List<int> indices = new List<int>(50000);
        /// <summary>
        /// Captured at the start of each Apply. Vertex converts every world position through it, so
        /// shapes are built in world space yet stay correct under the parented root.
        /// </summary>
        private Matrix4x4 inverse;

        internal UltimateEffects(GuardianModel model)
        {
            root = new GameObject("Runic Cataclysm ultimate");
            root.transform.SetParent(model.transform, false);
            // 32-bit indices let a frame exceed 65535 vertices. A full-circle Arc alone is 63
            // steps × 16 = 1008 vertices, and the orb shell adds 1152 more.
            mesh = new Mesh(); mesh.name = "Converging mana and comet discharge"; mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; mesh.MarkDynamic();
            material = new Material(Shader.Find("Legacy Shaders/Particles/Additive")); material.mainTexture = Texture2D.whiteTexture;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            GameObject point = new GameObject("Awakened orb light"); point.transform.SetParent(root.transform, false); light = point.AddComponent<Light>(); light.color = new Color(.65f,.25f,1); light.range = 15; light.shadows = LightShadows.None;
            // Stone i is the model child named with index i; UltimateTracking looks up the same
            // names.
            for (int i = 0; i < 12; i++) stones[i] = model.Find("Fragment pivot " + i);
            Hide();
        }

        private void Vertex(Vector3 p, Color c) { vertices.Add(inverse.MultiplyPoint3x4(p)); colors.Add(c); }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
        {
            // Adds four unshared vertices and two triangles, a-b-c and a-c-d.
            int i = vertices.Count; Vertex(a, ca); Vertex(b, cb); Vertex(c, cc); Vertex(d, cd);
            indices.Add(i); indices.Add(i + 1); indices.Add(i + 2); indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
        }

        private void Ribbon(Vector3 a, Vector3 b, Vector3 normal, float width, Color color)
        {
            // The offset is perpendicular to both the segment and the given normal. When those two
            // are parallel it collapses to zero, and world right is used instead.
            Vector3 side = Vector3.Cross(normal, b - a).normalized * width;
            if (side.sqrMagnitude < 1e-7f) side = Vector3.right * width;
            // Two quads share the centre line: full colour along a–b and zero alpha at the outer
            // edges, so under the additive material the strip fades out sideways.
            Color clear = color; clear.a = 0; Quad(a - side, a, b, b - side, clear, color, color, clear);
            Quad(a, a + side, b + side, b, color, clear, clear, color);
        }
        private void Glow(Vector3 a, Vector3 b, Vector3 normal, float width, Color color)
        { Color soft = color; soft.a *= .12f; Ribbon(a, b, normal, width * 4, soft); Ribbon(a, b, normal, width, color); }

        private void Arc(Vector3 at, Vector3 x, Vector3 y, float radius, float start, float span, float width, Color color)
        {
            // Uses ten segments per radian, with a minimum of five. A span of 2π gives ceil(62.8)
            // = 63, and a span of 0.3 gives 5. Glows take x×y as their normal, so the strips lie
            // in the arc's plane.
            Vector3 n = Vector3.Cross(x, y); int steps = Mathf.Max(5, Mathf.CeilToInt(Mathf.Abs(span) * 10));
            Vector3 prev = at + (x * Mathf.Cos(start) + y * Mathf.Sin(start)) * radius;
            for (int i = 1; i <= steps; i++)
            {
                float a = start + span * i / steps;
                Vector3 next = at + (x * Mathf.Cos(a) + y * Mathf.Sin(a)) * radius;
                Glow(prev, next, n, width, color); prev = next;
            }
        }

        private void Orb(Vector3 at, float radius, float t, float alpha)
        {
            // Builds 9 latitude bands by 32 longitude segments, 288 quads, computing each corner
            // per quad rather than sharing it.
            const int rings = 9, segments = 32;
            for (int band = 0; band < rings; band++) for (int segment = 0; segment < segments; segment++)
            {
                Vector3[] p = new Vector3[4]; int n = 0;
                foreach (Vector2 id in new[]{new Vector2(segment,band),new Vector2(segment+1,band),new Vector2(segment+1,band+1),new Vector2(segment,band+1)})
                {
                    float longitude = id.x / segments * Mathf.PI * 2, latitude = id.y / rings * Mathf.PI;
                    // Keeps the radius within ±4.5% and shifts the ripple with t.
                    float wobble = 1 + .045f * Mathf.Sin(longitude * 5 + t * 3) * Mathf.Sin(latitude * 4 - t * 2);
                    p[n++] = at + new Vector3(Mathf.Cos(longitude) * Mathf.Sin(latitude), Mathf.Cos(latitude), Mathf.Sin(longitude) * Mathf.Sin(latitude)) * radius * wobble;
                }
                Color c = new Color(.55f,.1f,1.8f, alpha * .12f); Quad(p[0],p[1],p[2],p[3],c,c,c,c);
            }
            for (int ring = 0; ring < 4; ring++)
            {
                // Adds four rings tilted at fixed angles that tumble with t. Their radii are 0.92,
                // 0.98, 1.04 and 1.10 of radius, their spin alternates, and a span of 4.7 leaves a
                // gap in each.
                Quaternion r = Quaternion.Euler(ring * 39 + t * 13, ring * 61 - t * 18, ring * 29);
                Arc(at, r * Vector3.right, r * Vector3.up, radius * (.92f + ring * .06f), t * (ring % 2 == 0 ? 2 : -2) + ring, 4.7f, .023f, new Color(1.4f,.6f,2.8f,alpha*.85f));
            }
            Arc(at, Vector3.right, Vector3.forward, radius*.48f, t*3, Mathf.PI*2, .11f, new Color(2.4f,1.8f,3,alpha*.7f));
            Disc(at, Vector3.right, Vector3.up, radius*.66f, new Color(1.8f,1.05f,2.7f,alpha*.6f));
        }

        private void Disc(Vector3 at, Vector3 x, Vector3 y, float radius, Color color)
        {
            // Draws a fan of 24 wedges with 72 unshared vertices, full colour at the centre and
            // zero alpha at the rim.
            Color edge = color; edge.a = 0; const int steps = 24;
            for (int i = 0; i < steps; i++)
            {
                float a = i * Mathf.PI*2/steps, b = (i+1)*Mathf.PI*2/steps; int j = vertices.Count;
                Vertex(at, color); Vertex(at + (x*Mathf.Cos(a)+y*Mathf.Sin(a)) * radius, edge); Vertex(at + (x*Mathf.Cos(b)+y*Mathf.Sin(b)) * radius, edge);
                indices.Add(j); indices.Add(j + 1); indices.Add(j + 2);
            }
        }

        /// <summary>
        /// t drives the envelopes. age drives the animation: it equals simulationTime when that is
        /// non-negative, otherwise t.
        /// </summary>
        internal void Apply(float t, Vector3 center, Vector3 right, Vector3 up, UltimateAttack attack, float simulationTime = -1)
        {
            float age = simulationTime < 0 ? t : simulationTime;
            // This must come first, because every later shape appends through Vertex, which reads
            // inverse.
            inverse = root.transform.worldToLocalMatrix; vertices.Clear(); colors.Clear(); indices.Clear();
            // Product of an ease over 0.2–1.6 and one minus an ease over 7.65–8.45. It gates the
            // rune rings, stone streams and blades.
            float ability = UltimateRules.Ease(.2f,1.6f,t) * (1 - UltimateRules.Ease(7.65f,8.45f,t));
            // peak is exactly 1 from UltimateRules.Fire through 5.2325 and 0 outside that range;
            // it pulses the orb and brightens the light.
            float orb = UltimateRules.Orb(t), peak = t >= UltimateRules.Fire && t <= 5.2325f ? 1f : 0f;
            // OrbRadius shrinks by up to 15% as the second ease completes. For example, orb 1 with
            // that ease at 1 gives 1.18 × 0.85 ≈ 1.0.
            Vector3 normal = Vector3.Cross(right, up); OrbRadius = 1.18f * orb * (1 - .15f * UltimateRules.Ease(7.25f,UltimateRules.Finale,t));

            if (ability > .001f)
            {
                // Draws three rings at radii 1.86, 2.02 and 2.18, offset −0.1, 0 and +0.1 along
                // normal, with alternating spin.
                for (int b=0;b<3;b++) Arc(center+normal*(b-1)*.1f,right,up,1.86f+b*.16f,age*(b%2==0?1.5f:-1.8f)+b,5.4f,.019f,new Color(.7f,.18f,1.7f,ability*.45f));
                for (int i = 0; i < 12; i++)
                {
                    // π/6 spaces the 12 blades 30° apart, and all of them turn at 1.1 rad/s.
                    Vector3 from = stones[i].position; float phase = i * Mathf.PI / 6 + t * 1.1f;
                    if (t >= UltimateRules.Charge && t < UltimateRules.Finale)
                    {
                        // progress loops in [0,1) with a slightly different speed and offset per
                        // stone, so the sparks don't move in step.
                        float progress = Mathf.Repeat(age*(.6f+i*.013f)+i*0.371f,1f); Vector3 prev=from;
                        // The wave factor sin(sπ) is zero at both ends, so each 12-segment stream
                        // stays pinned at its stone and at the centre.
                        for(int step=1;step<=12;step++){float s=step/12f; float wave=Mathf.Sin(s*Mathf.PI)*(.23f+.1f*orb); Vector3 p=Vector3.Lerp(from,center,s)+right*(Mathf.Sin(s*8-age*4+i)*wave)+normal*(Mathf.Cos(s*7-age*3+i)*wave); Glow(prev,p,normal,.013f,new Color(.85f,.35f,1.9f,ability*orb*.35f)); prev=p;}
                        // The spark's alpha is sin(progress·π), so it fades in at the stone and
                        // out at the centre.
                        Vector3 spark=Vector3.Lerp(from,center,progress)+normal*(Mathf.Sin(progress*Mathf.PI)*.2f); Arc(spark,right,up,.055f,0,Mathf.PI*2,.025f,new Color(1.8f,1,2.7f,ability*Mathf.Sin(progress*Mathf.PI)));
                    }
                    Vector3 radial = right * Mathf.Cos(phase) + up * Mathf.Sin(phase), tangent = -right*Mathf.Sin(phase)+up*Mathf.Cos(phase), blade = center + radial*2.34f;
                    Glow(blade-radial*.1f,blade+radial*.1f,normal,.016f,new Color(1,.4f,2.3f,ability*.6f));
                    Glow(blade,blade+tangent*.1f+radial*.04f,normal,.014f,new Color(.8f,.3f,2,ability*.5f));
                }
            }
            if (orb > .001f)
            {
                // The orb pulses ±5.5% only during peak.
                Orb(center,OrbRadius*(1+peak*.055f*Mathf.Sin(age*48)),age,orb);
                // Draws 42 motes that spiral inward. As cycle goes from 0 to 1 their radius goes
                // from 3.7 to 0.3 (times orb), and they lift up to 0.7 off the plane at
                // mid-flight. Each mote's angle steps by 2.399 rad, which spreads them around the
                // circle.
                for(int p=0;p<42;p++){float cycle=Mathf.Repeat(age*(.25f+p*.007f)+p*.618f,1);float theta=p*2.399f-t*1.3f;float radius=(3.4f*(1-cycle)+.3f)*orb;Vector3 at=center+(right*Mathf.Cos(theta)+up*Mathf.Sin(theta))*radius+normal*(Mathf.Sin(cycle*Mathf.PI)*.7f);Glow(at,at+(right*Mathf.Cos(theta+.2f)+up*Mathf.Sin(theta+.2f))*.13f,normal,.014f,new Color(1.1f,.4f,2.1f,orb*Mathf.Sin(cycle*Mathf.PI)*.65f));}
            }
            foreach (UltimateBolt bolt in attack.Bolts)
            {
                if (!bolt.Active) continue;
                bool last=bolt.Id==UltimateRules.Shots; Vector3 before=Vector3.zero; bool first=true;
                // rank runs from 0 at the first trail point to (n−1)/n at the last, so width and
                // alpha grow along the trail while the jitter shrinks. Each segment gets two
                // glows, one with normal up and one with normal right, so they lie in two crossing
                // planes.
                int point=0; foreach(Vector3 raw in bolt.Trail){float rank=(float)point/bolt.Trail.Count;Vector3 seen=raw+right*(Mathf.Sin(point*1.1f-bolt.Age*11)*.08f*(1-rank))+up*(Mathf.Cos(point*.9f-bolt.Age*8)*.06f*(1-rank));if(!first){Glow(before,seen,up,(last?.65f:.14f)*rank,new Color(.7f,.22f,1.8f,rank*.85f));Glow(before,seen,right,(last?.28f:.07f)*rank,new Color(1.7f,1f,2.6f,rank));}before=seen;first=false;point++;}
                // The finale shot carries a full orb at FinaleRadius; other bolts get two spinning
                // rings and two crossed discs.
                if(last){Orb(bolt.Position,UltimateRules.FinaleRadius,bolt.Age*2,1);Arc(bolt.Position,right,up,1.36f,bolt.Age*7,5.4f,.06f,new Color(1.9f,1,3,1));}
                else{Arc(bolt.Position,right,up,.23f,bolt.Age*10,Mathf.PI*2,.045f,new Color(1.6f,.8f,2.6f,1));Arc(bolt.Position,up,normal,.18f,-bolt.Age*12,Mathf.PI*2,.055f,new Color(2.1f,1.6f,2.8f,.9f));Disc(bolt.Position,right,up,.32f,new Color(2.1f,1.5f,3,.95f));Disc(bolt.Position,right,normal,.28f,new Color(2,1.35f,2.9f,.9f));}
            }
            foreach (UltimateImpact impact in attack.Impacts)
            {
                // Lifetime is 1.15 for the final shot and 0.55 otherwise. r goes from 0 to 1 over
                // that life, and a = 1 − r fades the burst.
                bool last=impact.Id==UltimateRules.Shots; float life = last?1.15f:.55f, impactAge = age - impact.Time;
                // across and along span the surface plane at the hit. For a vertical normal, the
                // cross product with up is zero and normalizes to zero, so right is used instead.
                if(impactAge<0||impactAge>life)continue;float r=impactAge/life,a=1-r;Vector3 across=Vector3.Cross(impact.Normal,Vector3.up).normalized;if(across.sqrMagnitude<.1f)across=right;Vector3 along=Vector3.Cross(impact.Normal,across);
                // The shockwave radius is 0.5 plus 9 × an ease over the first 0.8. It draws three
                // rings, a disc, and 42 shards that fly out to 9.2 and arch up to 2 at mid-life.
                if(last){float ring=.5f+9f*UltimateRules.Ease(0,.8f,impactAge);Arc(impact.Position+impact.Normal*.06f,across,along,ring,t*2,Mathf.PI*2,.18f,new Color(1.7f,.7f,3,a));Arc(impact.Position,across,impact.Normal,ring*.88f,-t,Mathf.PI*2,.13f,new Color(1.2f,.3f,2.7f,a*.65f));Arc(impact.Position,along,impact.Normal,ring*.88f,t,Mathf.PI*2,.13f,new Color(1.2f,.3f,2.7f,a*.65f));Disc(impact.Position,across,along,ring*.75f,new Color(1.9f,.8f,3,a*.5f));for(int s=0;s<42;s++){float seed=s*2.399f;Vector3 dir=across*Mathf.Cos(seed)+along*Mathf.Sin(seed);Vector3 p=impact.Position+dir*(.2f+r*9)+impact.Normal*(Mathf.Sin(r*Mathf.PI)*2);Glow(p,p+dir*.7f,impact.Normal,.05f,new Color(2.1f,1.2f,3,a));}}
                else{Arc(impact.Position+impact.Normal*.06f,across,along,.2f+r*1.7f,t*2,Mathf.PI*2,.065f,new Color(1.2f,.5f,2.4f,a));for(int spark=0;spark<12;spark++){float seed=spark*2.399f;Vector3 dir=across*Mathf.Cos(seed)+along*Mathf.Sin(seed);Vector3 p=impact.Position+dir*(.15f+r*1.8f)+impact.Normal*(Mathf.Sin(r*Mathf.PI)*.55f);Glow(p,p+dir*.2f+impact.Normal*.1f,impact.Normal,.022f,new Color(1.7f,.9f,2.7f,a));}}
            }
            // Clearing first drops the old triangles, which could index past a shorter new vertex
            // list. The renderer stays off on frames that built nothing.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(indices,0); mesh.RecalculateBounds(); renderer.enabled=vertices.Count>0;
            light.transform.position=center; light.intensity=orb*(4+peak*1.5f);
        }
        /// <summary>
        /// Leaves the mesh data in place; the next Apply rebuilds it and re-enables the renderer.
        /// </summary>
        internal void Hide(){ renderer.enabled=false; light.intensity=0; OrbRadius=0; }
        /// <summary>
        /// The mesh and material are created in code rather than owned by the GameObject, so each
        /// is destroyed separately; the light goes with root as its child.
        /// </summary>
        internal void Dispose(){ UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material); }
    }

    // Moves the effect centre toward a point above the owner aimed at the target, and carries the
    // fragment stones along with the tracked pose.
    internal sealed class UltimateTracking
    {
        internal Vector3 Center { get; private set; }
        internal Quaternion Rotation { get; private set; }
        internal Vector3 Right { get { return Rotation * Vector3.right; } }
        internal Vector3 Up { get { return Rotation * Vector3.up; } }
        private readonly Transform root;
        private readonly Transform[] stones = new Transform[12];
        /// <summary>
        /// This smoothed pose chases the desired centre and aim. Begin seeds it, so Begin must be
        /// called before the first Apply.
        /// </summary>
        private Vector3 trackedCenter;
        private Quaternion trackedRotation;

        internal UltimateTracking(GuardianModel model, Transform owner)
        {
            root = owner; for(int i=0;i<12;i++) stones[i]=model.Find("Fragment pivot "+i);
        }

        internal void Begin()
        {
            Center = trackedCenter = root.TransformPoint(UltimateRules.Center);
            Rotation = trackedRotation = root.rotation;
        }
        /// <summary>
        /// Returns 0 near the start and end of the cast; at weight 0, Apply follows the owner
        /// rigidly.
        /// </summary>
        internal static float Weight(float t)
        { return UltimateRules.Ease(.15f,1.6f,t)*(1-UltimateRules.Ease(7.7f,10.4f,t)); }

        internal static Vector3 DesiredCenter(Transform owner, Vector3 target)
        {
            // Flattens the direction onto the horizontal plane, falling back to owner.forward when
            // the target is within 1 mm horizontally.
            Vector3 planar=Vector3.ProjectOnPlane(target-owner.position,Vector3.up), forward=planar.magnitude>.001f?planar/planar.magnitude:owner.forward;
            float close=1-UltimateRules.Ease(3,14,planar.magnitude);
            // close grows as the target nears. The forward offset is capped at 45% of the
            // horizontal distance, so a target 2 away limits it to 0.9.
            return owner.position+forward*Mathf.Min(UltimateRules.Center.z+close*1.4f,planar.magnitude*.45f)+Vector3.up*(UltimateRules.Center.y-close*.7f);
        }

        internal static Quaternion Aim(Vector3 center,Vector3 target,Vector3 fallbackForward)
        {
            Vector3 forward=target-center; if(forward.sqrMagnitude<1e-6f)forward=fallbackForward; forward.Normalize();
            // Derives up from a horizontal across vector so the roll stays level, falling back
            // when forward is vertical.
            Vector3 across=Vector3.Cross(Vector3.up,forward); if(across.sqrMagnitude<1e-4f)across=Vector3.Cross(Vector3.up,fallbackForward); if(across.sqrMagnitude<1e-4f)across=Vector3.right;
            return Quaternion.LookRotation(forward,Vector3.Cross(forward,across.normalized));
        }

        internal void Apply(float time, float dt, Vector3 target, float orbitAngle = 0)
        {
            // Clamping dt to 0.05 limits a slow frame to a 0.3 move (at 6 per second) and a 7.5°
            // turn (at 150° per second).
            float delta=Mathf.Clamp(dt,0,.05f), weight=Weight(time);
            trackedCenter=Vector3.MoveTowards(trackedCenter,DesiredCenter(root,target),6*delta);
            trackedRotation=Quaternion.RotateTowards(trackedRotation,Aim(trackedCenter,target,root.forward),150*delta);
            Vector3 native=root.TransformPoint(UltimateRules.Center);
            Center=Vector3.Lerp(native,trackedCenter,weight);
            Rotation=Quaternion.Slerp(root.rotation,trackedRotation,weight);
            // Rolls the pose around its own forward axis by orbitAngle, scaled by weight.
            Rotation=Quaternion.AngleAxis(orbitAngle*weight,Rotation*Vector3.forward)*Rotation;
            // local turns the owner orientation into the effect orientation. Each stone's offset
            // from native is rotated by it and re-based at Center.
            Quaternion local=Rotation*Quaternion.Inverse(root.rotation);
            foreach(Transform stone in stones){ stone.position=Center+local*(stone.position-native); stone.rotation=local*stone.rotation; }
        }
    }

    // The finale is released once the aim has been stable for 120 ms, or on a clear opportunity late in the
    // hold.  If neither happens before the safety cap, the ultimate cancels without firing.
    internal sealed class UltimateFinaleLock
    {
        internal bool Released { get; private set; }
        internal bool Cancelled { get; private set; }
        internal bool Decided { get { return Released || Cancelled; } }
        internal float DecisionTime { get; private set; }
        /// <summary>
        /// Counts seconds of uninterrupted confidence, added only between consecutive confident
        /// calls.
        /// </summary>
        private float stable;
        private bool wasConfident;

        internal void Reset()
        {
            stable=0;wasConfident=false;Released=Cancelled=false;DecisionTime=0;
        }
        internal void Observe(float time,float dt,bool confident,bool clearOpportunity=false)
        {
            // Ignores calls once a decision is made, and before UltimateRules.Last.
            if(Decided||time<UltimateRules.Last)return;
            // The first confident call adds nothing, and any unconfident call resets the count. At
            // dt 0.0167, eight further confident calls reach 0.133 ≥ 0.12.
            if(!confident)stable=0;else if(wasConfident)stable+=Mathf.Clamp(dt,0,.05f);
            wasConfident=confident;
            // Stability can build before Finale, but a release waits for the first call at or
            // after Finale.
            if(time<UltimateRules.Finale)return;
            if(stable>=RequiredStable||(clearOpportunity&&time>=8.6f)){Released=true;DecisionTime=time;}
            else if(time>=10.6f){Cancelled=true;DecisionTime=time;}
        }
        internal float VisualTime(float realTime)
        {
            // Before a decision, the visuals hold at HoldPose.
            if(!Decided)return Mathf.Min(realTime,HoldPose);
            // After a decision, the timeline resumes from Finale. For example, with a decision at
            // 9.0 and real time 9.5, this returns Finale + 0.5, capped at Duration.
            return Mathf.Min(UltimateRules.Duration,realTime-(DecisionTime-UltimateRules.Finale));
        }
        internal const float HoldPose = 7.59f, MaximumHold = 3f, RequiredStable = .12f, ClearShotDeadline = 1f;
    }
}
