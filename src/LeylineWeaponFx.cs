/*
 * Drives two combat effects. LeylineWeaponGlow keeps a point light breathing slowly and makes it
 * spike when Pulse is called. RunicBrandFx is a self-contained effect: Spawn builds it, then
 * Update advances its age and passes that age to Sample each frame. Until BrandDelay elapses,
 * Sample keeps the seal on the side of the marked target that faces the weapon's owner. Sample
 * then fires Detonate exactly once, which deals burst and arc damage unless the effect is
 * visual-only. After 1.9 seconds the host destroys itself, and OnDestroy frees the materials and
 * textures that Build created at runtime.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace LeylineGuardian {
internal sealed class LeylineWeaponGlow : MonoBehaviour
{
    internal Light CoreLight;
    float flash;
    /// <summary>
    /// Flash adds up to 1.2 to the intensity and drains at 2.2 per second in Update, so a pulse
    /// fades out in about 0.45 s.
    /// </summary>
    internal void Pulse() { flash = 1f; }
    void Update()
    {
        // Example: the base value swings between 0.28 and 0.42, and right after Pulse it peaks
        // near 1.62. The check skips work when no light is assigned or the light has been
        // destroyed.
        if (CoreLight) CoreLight.intensity = 0.35f + 0.07f * Mathf.Sin(Time.time * 2.2f) + flash * 1.2f;
        flash = Mathf.Max(0f, flash - Time.deltaTime * 2.2f);
    }
}
internal sealed class RunicBrandFx : MonoBehaviour
{
    /// <summary>
    /// The source weapon and the marked target may be null or destroyed at any frame, so every use
    /// checks them first. Once detonated is set it stays set. visualOnly suppresses the network
    /// call, the sounds and all damage.
    /// </summary>
    Weapon source; Character marked; Vector3 center; float age; bool detonated, visualOnly;
    Texture2D stroke, halo;
    LineRenderer[] rings = new LineRenderer[3];
    LineRenderer[] glyphs = new LineRenderer[8];
    readonly List<LineRenderer> arcs = new List<LineRenderer>();
    Light glow;
    ParticleSystem sparks;
    Material strokeMaterial, sparkMaterial;
    /// <summary>
    /// These are the fallback sizes when there is no target. Spawn replaces them using the target's
    /// body radius.
    /// </summary>
    float markRadius = .38f, markOffset = .41f;
    /// <summary>
    /// Only Sample increments this count, and only while detonated is still false, so it never goes
    /// above 1.
    /// </summary>
    internal int DetonationCount { get; private set; }
    internal Vector3 Center { get { return center; } }
    internal int ArcCount { get { return arcs.Count; } }
    /// <summary>
    /// The order matters here. Fields are set before Build and Sample(0), because Sample reads
    /// marked and source to compute center. The attach sound then plays at the center that
    /// Sample(0) has just placed.
    /// </summary>
    internal static RunicBrandFx Spawn(Weapon weapon, Character target, bool visualOnly = false)
    {
        GameObject host = new GameObject("Leyline Resonator - Runic Brand");
        RunicBrandFx fx = host.AddComponent<RunicBrandFx>();
        fx.source = weapon; fx.marked = target; fx.visualOnly = visualOnly;
        if (!visualOnly) GuardianNetwork.Weapon(weapon, 1, BodyCenter(target), target);
        // Example: a body radius of 0.4 gives a seal radius of 0.44 and an offset of 0.46. A
        // radius of 0.7 would give 0.77, which clamps to 0.65.
        if (target) { Vector3 p; float h, r; GuardianCombatants.Body(target, out p, out h, out r); fx.markRadius = Mathf.Clamp(r * 1.1f, .3f, .65f); fx.markOffset = r + .06f; }
        fx.Build(); fx.Sample(0f);
        if (!visualOnly) Plugin.WeaponSound("brand_attach", fx.center, .65f);
        return fx;
    }
    /// <summary>
    /// Lifts the position returned by GuardianCombatants.Body by 60% of the body height. For
    /// example, a height of 1.8 puts the point 1.08 above it.
    /// </summary>
    internal static Vector3 BodyCenter(Character target)
    { Vector3 p; float h, r; GuardianCombatants.Body(target, out p, out h, out r); return p + Vector3.up * h * 0.6f; }
    /// <summary>
    /// Returns true when no non-trigger collider on the given layers lies between the two points.
    /// </summary>
    internal static bool ArcClear(Vector3 from, Vector3 to, int mask) { return !Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore); }
    void Build()
    {
        // The stroke texture's alpha follows a sine over its 32 rows: 0 at both edges and 1 in the
        // middle. Lines drawn with it therefore get soft edges across their width.
        stroke = new Texture2D(4, 32, TextureFormat.RGBA32, false); Color[] pixels = new Color[128];
        for (int y = 0; y < 32; y++) for (int x = 0; x < 4; x++) pixels[y * 4 + x] = new Color(1f, 1f, 1f, Mathf.Sin(y / 31f * Mathf.PI));
        stroke.SetPixels(pixels); stroke.Apply(); stroke.wrapMode = TextureWrapMode.Clamp;
        // The halo alpha falls off with the square of (1 - distance) from the texel grid's centre.
        // It is about 0.94 at the middle and 0 at the rim and corners.
        halo = new Texture2D(32, 32, TextureFormat.RGBA32, false); pixels = new Color[1024];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++) { Vector2 p = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f); float d = p.magnitude; pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f));}
        halo.SetPixels(pixels); halo.Apply(); halo.wrapMode = TextureWrapMode.Clamp;
        // Both materials use additive blending, so overlapping strokes brighten each other. The
        // spark material is a copy of the stroke material with the halo texture swapped in.
        strokeMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")); strokeMaterial.mainTexture = stroke; strokeMaterial.SetColor("_TintColor", Color.white); strokeMaterial.SetFloat("_InvFade", 100f);
        sparkMaterial = new Material(strokeMaterial); sparkMaterial.mainTexture = halo;
        // rings[2] is the pressure ring. Sample keeps it hidden until detonation.
        rings[0] = Line("Outer runic seal", 64, .032f, true); rings[1] = Line("Counter-rotating inner seal", 48, .022f, true); rings[2] = Line("Detonation pressure ring", 64, .04f, true);
        // Each rune is an open five-point polyline whose points Sample fills in every frame.
        for (int i = 0; i < 8; i++) glyphs[i] = Line("Bound rune " + i, 5, .018f, false);
        glow = gameObject.AddComponent<Light>(); glow.type = LightType.Point; glow.color = new Color(.65f, .2f, 1f); glow.range = 2f; glow.shadows = LightShadows.None;
        // The emitter is stopped and cleared before it is configured, and both emission and shape
        // are disabled. Its particles therefore come from the explicit Emit calls in Detonate.
        // World simulation space keeps the embers from moving with the host.
        GameObject emitter = new GameObject("Rune embers"); emitter.transform.SetParent(transform, false); sparks = emitter.AddComponent<ParticleSystem>(); sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = sparks.main; main.loop = false; main.playOnAwake = false; main.startLifetime = .4f; main.startSpeed = 0f; main.startSize = .035f;
        main.startColor = new Color(.8f, .3f, 1f, .8f); main.maxParticles = 36; main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = sparks.emission; emission.enabled = false; ParticleSystem.ShapeModule shape = sparks.shape; shape.enabled = false;
        ParticleSystem.ColorOverLifetimeModule fade = sparks.colorOverLifetime; fade.enabled = true; Gradient gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient; sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = sparkMaterial; sparks.Play();
    }
    /// <summary>
    /// Every line is a child of the host, so destroying the host removes it too. Positions are in
    /// world space and are written by Sample each frame or by AddArc once.
    /// </summary>
    LineRenderer Line(string name, int count, float width, bool loop)
    {
        GameObject child = new GameObject(name); child.transform.SetParent(transform, false); LineRenderer line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = strokeMaterial; line.useWorldSpace = true; line.loop = loop; line.positionCount = count; line.widthMultiplier = width; line.numCornerVertices = 2; return line;
    }
    /// <summary>
    /// Computes the whole visual state from time and the current body positions alone. Spawn calls
    /// it with 0, and Update calls it with the accumulated age.
    /// </summary>
    internal void Sample(float time)
    {
        if (!detonated && marked)
        {
            Vector3 body = BodyCenter(marked);
            // The direction points from the target toward the owner. It falls back to Vector3.back
            // when there is no owner or the two centres are under about 3 cm apart.
            Vector3 direction = source && source.OwnerCharacter ? BodyCenter(source.OwnerCharacter) - body : Vector3.back;
            if (direction.sqrMagnitude < .001f) direction = Vector3.back;
            // Places the seal markOffset out from the body centre toward the attacker. After
            // detonation center is frozen, so the burst and its arcs stay where they started.
            center = body + direction.normalized * markOffset;
            transform.position = center;
        }
        // Detonation is checked after the position update, so the burst uses the freshest center.
        // With a delay of 1.2, it fires on the first frame where age is at least 1.2.
        if (!detonated && time >= LeylineWeaponRules.BrandDelay)
        {
            detonated = true; DetonationCount++; Detonate();
        }
        // fade ramps from 0 to 1 over the delay, and expansion counts the seconds after it.
        // Example: at time 1.5, fade is 1, expansion is 0.3 and opacity is 1 - 0.3/0.65 ≈ 0.54.
        // Opacity reaches 0 at 1.85, just before the object is destroyed at 1.9.
        float fade = Mathf.Clamp01(time / LeylineWeaponRules.BrandDelay), expansion = Mathf.Max(0f, time - LeylineWeaponRules.BrandDelay);
        float opacity = detonated ? Mathf.Clamp01(1f - expansion / .65f) : Mathf.Lerp(.4f, .9f, fade);
        Vector3 outward = source && source.OwnerCharacter ? BodyCenter(source.OwnerCharacter) - center : Vector3.back;
        if (outward.sqrMagnitude < .001f) outward = Vector3.back;
        // LookRotation(outward) gives right and up vectors that span a plane facing the attacker,
        // so rings and runes are drawn face-on toward them.
        Quaternion facing = Quaternion.LookRotation(outward); Vector3 right = facing * Vector3.right, up = facing * Vector3.up;
        // The radius jitters by ±4.5% at 18 rad/s and grows from 72% to 100% of its size while
        // charging.
        float radius = markRadius * (1f + .045f * Mathf.Sin(time * 18f)) * Mathf.Lerp(.72f, 1f, fade);
        for (int r = 0; r < rings.Length; r++)
        {
            LineRenderer ring = rings[r]; ring.enabled = r < 2 || detonated;
            // The pressure ring grows from 0.15 to 1.4 over the 0.4 s after detonation, regardless
            // of body size. The outer seal and the inner seal (72% of the outer) scale with radius
            // and, once detonated, by 1 + 2 × expansion. For example, they are 1.6 times larger at
            // 0.3 s.
            float amount = r == 2 ? Mathf.Lerp(.15f, 1.4f, Mathf.Clamp01(expansion / .4f)) : radius * (r == 0 ? 1f : .72f) * (detonated ? 1f + expansion * 2f : 1f);
            Tint(ring, new Color(r == 0 ? .62f : 1f, .3f, .95f, opacity * (r == 2 ? .45f : .65f)));
            for (int i = 0; i < ring.positionCount; i++)
            {
                // The outer seal turns at +0.7 rad/s, while the inner seal and the pressure ring
                // turn at -1.1 rad/s.
                float angle = i * Mathf.PI * 2f / ring.positionCount + time * (r == 0 ? .7f : -1.1f);
                ring.SetPosition(i, center + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * amount);
            }
        }
        for (int g = 0; g < glyphs.Length; g++)
        {
            // The runes sit 45° apart and turn with the outer seal. orientation points radially
            // and tangent lies perpendicular to it in the same plane.
            float angle = g * Mathf.PI * 2f / glyphs.Length + time * .7f; Vector3 orientation = right * Mathf.Cos(angle) + up * Mathf.Sin(angle), tangent = -right * Mathf.Sin(angle) + up * Mathf.Cos(angle);
            Vector3 point = center + orientation * radius * .86f; float size = .08f * (detonated ? 1f + expansion * 2f : 1f);
            LineRenderer glyph = glyphs[g]; Tint(glyph, new Color(.92f, .56f, 1f, opacity));
            // The five points draw a radial stroke and then a chevron through the two tangent
            // tips.
            glyph.SetPositions(new[] { point - orientation * size, point + orientation * size, point + tangent * size * .55f, point - orientation * size * .25f, point - tangent * size * .55f });
        }
        // Arcs exist only after Detonate has run. Their colour fades with the seal, but their
        // positions are never updated.
        for (int i = 0; i < arcs.Count; i++) Tint(arcs[i], new Color(.7f, .4f, 1f, opacity));
        // While charging, the glow rises from 0.35 to 1 times the opacity. After detonation it is
        // 2 times the opacity.
        glow.intensity = opacity * (detonated ? 2f : .35f + .65f * fade);
    }
    static void Tint(LineRenderer line, Color value) { line.startColor = line.endColor = value; }
    /// <summary>
    /// Damage is dealt only when the effect is not visual-only and the owner is alive. The marked
    /// target takes the brand hit with knockdown and debuff enabled. Other valid foes within
    /// BrandRange and with a clear line to center receive arcs. Embers are emitted in every case.
    /// </summary>
    void Detonate()
    {
        if (!visualOnly) Plugin.WeaponSound("brand_burst", center, 1f);
        Character wearer = source ? source.OwnerCharacter : null;
        if (!visualOnly && wearer && wearer.Alive)
        {
            if (marked && LeylineWeaponRules.CanAffect(source, marked))
                LeylineWeaponHits.Damage(source, marked, center, 0f, LeylineWeaponRules.BrandDamage, LeylineWeaponRules.BrandImpact, true, true);
            List<Character> candidates = new List<Character>();
            foreach (Character candidate in GuardianCombatants.World())
            {
                if (candidate == marked || !LeylineWeaponRules.CanAffect(source, candidate)) continue;
                Vector3 point = BodyCenter(candidate);
                if (Vector3.Distance(center, point) <= LeylineWeaponRules.BrandRange && ArcClear(center, point, Global.FullEnvironmentMask)) candidates.Add(candidate);
            }
            // Sorts by squared distance to center and breaks ties by instance ID, which makes the
            // order deterministic.
            candidates.Sort((a, b) => { int z = (BodyCenter(a) - center).sqrMagnitude.CompareTo((BodyCenter(b) - center).sqrMagnitude); return z == 0 ? a.GetInstanceID().CompareTo(b.GetInstanceID()) : z; });
            // Only the BrandArcs nearest candidates are considered. CanAffect is checked again
            // just before each hit, and a candidate rejected there still uses up one of the slots.
            for (int i = 0; i < Mathf.Min(LeylineWeaponRules.BrandArcs, candidates.Count); i++)
            {
                Character target = candidates[i]; if (!LeylineWeaponRules.CanAffect(source, target)) continue;
                Vector3 point = BodyCenter(target);
                // The loop index is used as the arc's seed, which gives each arc a different
                // wiggle.
                AddArc(center, point, i);
                LeylineWeaponHits.Damage(source, target, point, 0f, LeylineWeaponRules.BrandArcDamage, LeylineWeaponRules.BrandArcImpact);
            }
        }
        for (int i = 0; i < 30; i++)
        {
            float angle = i * 2.399963f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), Mathf.Sin(i * 1.7f) * .5f).normalized;
            // Speed cycles through four steps and size through three. Example: i = 5 gives a speed
            // of 1.4 + 0.35 = 1.75 and a size of 0.025 + 2 × 0.012 = 0.049.
            ParticleSystem.EmitParams burst = new ParticleSystem.EmitParams { position = center, velocity = direction * (1.4f + i % 4 * .35f), startSize = .025f + i % 3 * .012f };
            sparks.Emit(burst, 1);
        }
    }
    /// <summary>
    /// Builds a 19-point jagged line between the two points. The offset is at most 0.12 and is
    /// scaled by a sine envelope, so the first and last points lie exactly on from and to.
    /// </summary>
    internal void AddArc(Vector3 from, Vector3 to, int seed)
    {
        LineRenderer arc = Line("Runic discharge arc", 19, .048f, false); arcs.Add(arc);
        Vector3 forward = (to - from).normalized, sideways = Vector3.Cross(forward, Vector3.up);
        // A vertical path makes the cross product zero, so sideways falls back to Vector3.right in
        // that case.
        if (sideways.sqrMagnitude < .001f) sideways = Vector3.right; sideways.Normalize();
        for (int p = 0; p < arc.positionCount; p++)
        {
            float amount = p / (float)(arc.positionCount - 1), lift = Mathf.Sin(amount * Mathf.PI);
            arc.SetPosition(p, Vector3.Lerp(from, to, amount) + (sideways * Mathf.Sin(p * 2.8f + seed) + Vector3.up * Mathf.Cos(p * 1.9f + seed)) * .12f * lift);
        }
    }
    void Update()
    {
        age += Time.deltaTime;
        Sample(age);
        // Destroying the host also removes its child lines, light and emitter. OnDestroy then
        // frees the runtime assets that no GameObject owns.
        if (age > 1.9f) Destroy(gameObject);
    }
    void OnDestroy()
    {
        if (strokeMaterial) Destroy(strokeMaterial); if (sparkMaterial) Destroy(sparkMaterial);
        if (stroke) Destroy(stroke); if (halo) Destroy(halo);
    }
}
}
