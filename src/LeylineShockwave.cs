/*
 * Creates a ground shockwave at a point, draws it and applies its damage. Spawn captures a terrain
 * surface around the point, then Build creates the textures, materials, mesh and particle systems,
 * which depend on that captured Surface. Each frame Update advances age and calls Sample. Sample
 * rebuilds a ring-and-crack mesh draped over the surface, emits dust at the moving front and
 * damages characters the front swept over since the last sample. The shared hit set keeps damage
 * to at most once per character per wave, and the object destroys itself after Lifetime.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LeylineGuardian
{
    internal sealed class LeylineShockwave : MonoBehaviour
    {
        /// <summary>
        /// The front starts .025 s after spawn and reaches HammerRadius .48 s later, at .505 s.
        /// </summary>
        internal const float TravelTime = .48f;
        internal const float Lifetime = 1.35f;
        /// <summary>
        /// The most quads Sample can add is 3 rings × 96 sectors plus 18 cracks × 10 segments,
        /// which is 468, so Capacity 512 is never exceeded.
        /// </summary>
        private const int Sectors = 96, Capacity = 512;
        /// <summary>
        /// The vertex, color and uv buffers hold 4 entries per quad slot, and the triangle buffer
        /// holds 6 indices per slot.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[Capacity * 4];
        private readonly Color32[] colors = new Color32[Capacity * 4];
        private readonly Vector2[] uv = new Vector2[Capacity * 4];
        private readonly int[] triangles = new int[Capacity * 6];
        /// <summary>
        /// Characters already damaged by this wave; checked first so nobody is hit twice as the
        /// front keeps growing.
        /// </summary>
        private readonly HashSet<Character> hit = new HashSet<Character>();
        internal TerrainWaveSurface Surface;
        private Mesh mesh;
        private Material ribbonMaterial, dustMaterial, chipMaterial, sparkMaterial;
        private Texture2D stroke, smoke;
        private Mesh chipMesh;
        private HashSet<Character> direct;
        private Weapon weapon;
        private Character owner;
        private ParticleSystem dust, chips, sparks;
        /// <summary>
        /// The first periodic dust burst is due at .025 s, when the front starts moving.
        /// </summary>
        private float age, nextDust = .025f;
        private int used;
        /// <summary>
        /// Set once the constant triangle list has been given to the mesh.
        /// </summary>
        private bool indexed;
        internal float Radius { get; private set; }
        internal int VisibleQuads => used;
        internal int HitCount => hit.Count;

        internal static GameObject Spawn(Vector3 point, int mask, Weapon source = null, HashSet<Character> directHits = null)
        {
            GuardianNetwork.Weapon(source, 0, point);
            var go = new GameObject("Faultbreaker terrain shockwave");
            go.transform.position = point;
            LeylineShockwave wave = go.AddComponent<LeylineShockwave>();
            wave.weapon = source; wave.owner = source ? source.OwnerCharacter : null;
            wave.direct = directHits == null ? null : new HashSet<Character>(directHits);
            wave.Surface = new TerrainWaveSurface(LeylineWeaponRules.HammerRadius, mask, wave.owner ? wave.owner.transform : null);
            // Surface must be captured before Build, because Build's impact burst samples it.
            wave.Surface.Capture(point, Quaternion.identity, point.y);
            if (!GuardianNetwork.Receiving) Plugin.WeaponSound("hammer_wave", point);
            // Sample(0) runs at once so the first frame already has a mesh and the initial damage
            // check.
            wave.Build(mask); wave.Sample(0f);
            return go;
        }

        private void Build(int mask)
        {
            // Vertical stroke texture whose alpha is sin(row/63·π)^.7. It is 0 at rows 0 and 63
            // and peaks near 1 in the middle, so ribbons fade at both edges.
            stroke = new Texture2D(4, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[256];
            for (int row = 0; row < 64; row++)
                for (int x = 0; x < 4; x++)
                    pixels[row * 4 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Sin(row / 63f * Mathf.PI), .7f));
            stroke.SetPixels(pixels);
            stroke.Apply();
            stroke.wrapMode = TextureWrapMode.Clamp;
            // Radial puff texture whose alpha is (1 − distance from centre)^1.7. That gives 1 at
            // the centre, about .31 halfway out and 0 at the rim and corners.
            smoke = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            pixels = new Color[4096];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float radius = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                    pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - radius), 1.7f));
                }
            smoke.SetPixels(pixels); smoke.Apply(); smoke.wrapMode = TextureWrapMode.Clamp;
            ribbonMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { mainTexture = stroke };
            ribbonMaterial.SetColor("_TintColor", Color.white);
            ribbonMaterial.SetFloat("_InvFade", 60f);
            dustMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = smoke };
            sparkMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { mainTexture = smoke };
            sparkMaterial.SetColor("_TintColor", Color.white); sparkMaterial.SetFloat("_InvFade", 30f);
            chipMaterial = new Material(Shader.Find("Standard")) { color = new Color(.24f, .21f, .26f) };
            chipMaterial.SetFloat("_Glossiness", .1f);
            mesh = new Mesh { name = "Terrain fitted luminous pressure front and fractures" };
            mesh.MarkDynamic();
            // UVs and indices are identical for every slot, so they are filled once. Each quad is
            // two triangles, 0-1-2 and 0-2-3.
            for (int quad = 0; quad < Capacity; quad++)
            {
                int vertex = quad * 4, index = quad * 6;
                uv[vertex] = new Vector2(0, 0); uv[vertex + 1] = new Vector2(1, 0); uv[vertex + 2] = new Vector2(1, 1); uv[vertex + 3] = new Vector2(0, 1);
                triangles[index] = vertex; triangles[index + 1] = vertex + 1; triangles[index + 2] = vertex + 2;
                triangles[index + 3] = vertex; triangles[index + 4] = vertex + 2; triangles[index + 5] = vertex + 3;
            }
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = ribbonMaterial;
            dust = Particles("Ground rolling stone dust", dustMaterial, 240, .68f, .42f, new Color(.66f, .58f, .49f, .5f));
            sparks = Particles("White violet impact embers", sparkMaterial, 84, .36f, .035f, new Color(1, .68f, 1, .95f));
            chipMesh = Chip();
            chips = Particles("Tumbling stone chips", chipMaterial, 56, .8f, .055f, new Color(.8f, .75f, .85f));
            // Chips render as the tetrahedron mesh, tumble on three axes, fall with gravity and
            // bounce off colliders in the given layer mask.
            ParticleSystemRenderer renderer = chips.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = chipMesh;
            ParticleSystem.MainModule main = chips.main;
            main.gravityModifier = 1f;
            main.startRotation3D = true;
            main.startRotation = new ParticleSystem.MinMaxCurve(-3.14f, 3.14f);
            var rotation = chips.rotationOverLifetime;
            rotation.enabled = true; rotation.separateAxes = true;
            rotation.x = new ParticleSystem.MinMaxCurve(4);
            rotation.y = new ParticleSystem.MinMaxCurve(3);
            rotation.z = new ParticleSystem.MinMaxCurve(5);
            var collision = chips.collision;
            collision.enabled = true; collision.type = ParticleSystemCollisionType.World;
            collision.collidesWith = mask; collision.quality = ParticleSystemCollisionQuality.High;
            collision.bounce = new ParticleSystem.MinMaxCurve(.16f);
            collision.dampen = new ParticleSystem.MinMaxCurve(.6f);
            collision.lifetimeLoss = new ParticleSystem.MinMaxCurve(.7f);
            // The impact burst at radius .2 uses denser emission and faster particles than the
            // later front bursts.
            EmitFront(.2f, true);
        }

        /// <summary>
        /// Builds a non-looping world-space particle child with emission and shape turned off, so
        /// particles appear only through explicit Emit calls. Alpha rises to full by 8% of a
        /// particle's life, halves by 55% and fades to 0. Size eases from .55× to 1.6×.
        /// </summary>
        private ParticleSystem Particles(string name, Material material, int maximum, float life, float size, Color tint)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            ParticleSystem system = go.AddComponent<ParticleSystem>(); system.Stop(true);
            ParticleSystem.MainModule main = system.main;
            main.loop = false; main.playOnAwake = false; main.startLifetime = life;
            main.startSpeed = 0f; main.startSize = size; main.startColor = tint; main.maxParticles = maximum;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = system.emission; emission.enabled = false;
            var shape = system.shape; shape.enabled = false;
            var color = system.colorOverLifetime; color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .08f), new GradientAlphaKey(.5f, .55f), new GradientAlphaKey(0, 1) });
            color.color = gradient;
            var growth = system.sizeOverLifetime; growth.enabled = true;
            growth.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.EaseInOut(0, .55f, 1, 1.6f));
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            system.Play();
            return system;
        }

        /// <summary>
        /// Returns a four-vertex, four-face tetrahedron shared by all chip particles.
        /// </summary>
        private static Mesh Chip()
        {
            Mesh m = new Mesh { vertices = new[] { new Vector3(-.6f, -.4f, -.4f), new Vector3(.6f, -.4f, -.3f), new Vector3(.1f, -.3f, .6f), new Vector3(-.1f, .6f, 0) },
                triangles = new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 } };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Example: at time .265 the fraction is (.265 − .025) / .48 = .5, giving half of
        /// HammerRadius. At or before .025 the radius is 0, and from .505 on it stays at
        /// HammerRadius.
        /// </summary>
        internal static float Front(float time) { return LeylineWeaponRules.HammerRadius * Mathf.Clamp01((time - .025f) / TravelTime); }

        internal void Sample(float time)
        {
            // The quad count is reset to zero, so every call rebuilds the mesh contents from
            // scratch.
            float previous = Radius; Radius = Front(time); used = 0;
            // Ribbon alpha stays at 1 until .54 s, then falls linearly to 0 at .86 s. Example: at
            // .7 s it is .16 / .32 = .5.
            float strokeAlpha = Mathf.Clamp01((.86f - time) / .32f);
            if (time < .86f && Radius > .025f)
            {
                Ring(Radius, .27f, .035f, new Color(.48f, .14f, 1, .18f * strokeAlpha), time);
                Ring(Radius, .08f, .065f, new Color(1, .72f, 1, .3f * strokeAlpha), time);
                // The trailing inner ring starts only after the front passes .3, so its radius of
                // Radius − .23 starts at .07 or more.
                if (Radius > .3f) Ring(Radius - .23f, .09f, .04f, new Color(.66f, .28f, 1, .16f * strokeAlpha), time);
                for (int crack = 0; crack < 18; crack++)
                {
                    // Eighteen evenly spaced cracks, each turned by a fixed offset of up to .12
                    // rad so they do not look perfectly regular.
                    float angle = crack * Mathf.PI * 2 / 18 + .12f * Mathf.Sin(crack * 3.7f);
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)), sideways = new Vector3(-direction.z, 0, direction.x);
                    for (int segment = 0; segment < 10; segment++)
                    {
                        // Segments are .39 long and start every .43, with a start offset that
                        // depends on crack % 4. far is clipped to the front, so cracks grow with
                        // it. Example: crack 1, segment 2 gives near = .18 + .14 + .86 = 1.18.
                        float near = .18f + (crack % 4) * .14f + segment * .43f, far = Mathf.Min(near + .39f, Radius);
                        if (far <= near) continue;
                        Vector3 first = transform.position + direction * near + sideways * (.12f * Mathf.Sin(crack + segment * 3));
                        Vector3 second = transform.position + direction * far + sideways * (.12f * Mathf.Sin(crack + (segment + 1) * 3));
                        float half = .012f + (crack % 3) * .005f;
                        // Crack alpha is full where a segment's midpoint is at the front and
                        // reaches 0 once the front is 1.25 beyond that midpoint.
                        GroundQuad(first - sideways * half, second - sideways * half, second + sideways * half, first + sideways * half,
                            .025f, new Color(.65f, .26f, 1, .5f * strokeAlpha * Mathf.Clamp01(1 - (Radius - (near + far) * .5f) / 1.25f)));
                    }
                }
            }
            // Slots not rebuilt this frame keep stale vertices, so their colors are zeroed to make
            // them invisible.
            for (int index = used * 4; index < colors.Length; index++) colors[index] = new Color32(0, 0, 0, 0);
            // Triangles never change, so they are uploaded only on the first call.
            mesh.vertices = vertices; mesh.colors32 = colors; mesh.uv = uv; if (!indexed) { mesh.triangles = triangles; indexed = true; }
            mesh.RecalculateBounds();
            // Dust bursts repeat every .055 s until .57 s, with the radius floored at .12 so early
            // bursts are not emitted at the centre point.
            if (time <= .57f && time >= nextDust) { EmitFront(Mathf.Max(.12f, Radius), false); nextDust = time + .055f; }
            // Damage checks the band between the previous and new radius. The check is skipped if
            // Sample is given an earlier time than before, which would shrink the front.
            if (Radius >= previous) DealWave(previous, Radius);
        }

        /// <summary>
        /// Each of the 96 sectors becomes one quad running from the outer radius inward by width.
        /// The inner edge is floored at .01. The outer edge wobbles by .022 in 13 lobes that move
        /// with time.
        /// </summary>
        private void Ring(float radius, float width, float lift, Color color, float time)
        {
            for (int sector = 0; sector < Sectors; sector++)
            {
                float a0 = sector * Mathf.PI * 2 / Sectors, a1 = (sector + 1) * Mathf.PI * 2 / Sectors;
                float r0 = radius + .022f * Mathf.Sin(a0 * 13 + time * 9), r1 = radius + .022f * Mathf.Sin(a1 * 13 + time * 9);
                Vector3 direction0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), direction1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                GroundQuad(transform.position + direction0 * r0, transform.position + direction1 * r1,
                    transform.position + direction1 * Mathf.Max(.01f, r1 - width), transform.position + direction0 * Mathf.Max(.01f, r0 - width), lift, color);
            }
        }

        private void GroundQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float lift, Color color)
        {
            Vector3 p0, p1, p2, p3;
            // If any of the four corners cannot be sampled onto the surface, the whole quad is
            // dropped and used is not advanced. There is no capacity check here, so callers must
            // stay within Capacity.
            if (!Surface.TrySample(a, out p0) || !Surface.TrySample(b, out p1) ||
                !Surface.TrySample(c, out p2) || !Surface.TrySample(d, out p3)) return;
            int vertex = used++ * 4;
            // Vertices are stored relative to this object's position because the mesh is drawn by
            // this object's renderer.
            vertices[vertex] = p0 - transform.position + Vector3.up * lift;
            vertices[vertex + 1] = p1 - transform.position + Vector3.up * lift;
            vertices[vertex + 2] = p2 - transform.position + Vector3.up * lift;
            vertices[vertex + 3] = p3 - transform.position + Vector3.up * lift;
            for (int corner = 0; corner < 4; corner++) colors[vertex + corner] = color;
        }

        private void EmitFront(float radius, bool impact)
        {
            int count = impact ? 24 : 18;
            for (int sample = 0; sample < count; sample++)
            {
                // The sample ring is rotated by radius × 2.4 so successive bursts at growing radii
                // do not line up.
                float angle = (sample + .37f) * Mathf.PI * 2 / count + radius * 2.4f;
                Vector3 horizontal = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Vector3 point;
                if (!Surface.TrySample(transform.position + horizontal * radius, out point)) continue;
                point += Vector3.up * .06f;
                var particle = new ParticleSystem.EmitParams {
                    position = point, velocity = horizontal * .42f + Vector3.up * .24f, startSize = impact ? .52f : .4f };
                dust.Emit(particle, 1);
                particle.velocity = horizontal * (impact ? 1.8f : 1.1f) + Vector3.up * (impact ? 2.3f : 1.2f);
                particle.startSize = .025f + (sample % 3) * .014f;
                sparks.Emit(particle, 1);
                // An impact emits a chip at every sample, 24 in all. Front bursts emit chips only
                // at samples 0, 4, 8, 12 and 16, which is 5 of 18.
                if (impact || sample % 4 == 0)
                {
                    particle.velocity = horizontal * (impact ? 1.2f : .6f) + Vector3.up * (impact ? 2.5f : 1.3f);
                    particle.startSize = .04f + (sample % 3) * .02f;
                    chips.Emit(particle, 1);
                }
            }
        }

        private void DealWave(float before, float after)
        {
            // No damage is dealt once the weapon or owner is gone, the owner has died or the owner
            // no longer wields this weapon.
            if (!weapon || !owner || !owner.Alive || weapon.OwnerCharacter != owner) return;
            foreach (Character character in GuardianCombatants.World())
            {
                if (hit.Contains(character) || !LeylineWeaponRules.CanAffect(weapon, character)) continue;
                GuardianCombatants.Body(character, out Vector3 feet, out float height, out float radius);
                // A character is hit only if its foot disk lies in the swept band and an exact
                // ground path exists. The second test overwrites contact with the point passed to
                // Damage.
                if (Surface.ContainsDiskFeet(feet, radius, before, after, out Vector3 contact) &&
                    Surface.ExactGroundPath(feet, out contact))
                {
                    hit.Add(character);
                    // The lease is created with whether this character was among the direct hits,
                    // and it is disposed once Damage returns.
                    using var followup = new HammerFollowupLease(character, direct != null && direct.Contains(character));
                    LeylineWeaponHits.Damage(weapon, character, contact, LeylineWeaponRules.HammerPhysical, LeylineWeaponRules.HammerEthereal, LeylineWeaponRules.HammerImpact, true, true);
                }
            }
        }

        /// <summary>
        /// Advances every particle system under this object by the given time from its current
        /// state, without restarting it.
        /// </summary>
        internal void PreviewParticles(float time)
        {
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
                particles.Simulate(time, false, false);
        }

        private void Update()
        {
            // Sampling continues after the ribbons fade at .86 s, so dust and chips can play out
            // until Lifetime at 1.35 s.
            age += Time.deltaTime; Sample(age);
            if (age > Lifetime) Object.Destroy(gameObject);
        }

        /// <summary>
        /// The meshes, materials and textures were created at runtime and are not freed with the
        /// GameObject, so they are destroyed here. Each is null-checked in case Build did not
        /// finish.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh) Object.Destroy(mesh); if (ribbonMaterial) Object.Destroy(ribbonMaterial);
            if (dustMaterial) Object.Destroy(dustMaterial); if (chipMaterial) Object.Destroy(chipMaterial); if (sparkMaterial) Object.Destroy(sparkMaterial);
            if (stroke) Object.Destroy(stroke); if (smoke) Object.Destroy(smoke); if (chipMesh) Object.Destroy(chipMesh);
        }
    }
}
