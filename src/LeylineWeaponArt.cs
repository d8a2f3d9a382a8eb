/*
 * Builds a crafted head onto an existing weapon model. It copies the model's meshes with the
 * triangles past a cut removed and silences its particle systems. It then assembles a socket,
 * claws and a crystal core from generated meshes and two meshes read from a binary file, and adds
 * a light, a glow component and particles. Finally it merges every enabled part renderer into one
 * mesh per material. Materials, textures and the file meshes load on the first Build and stay in
 * static fields for later builds. Materials must run before any Part, because Atlas compares
 * against those cached materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace LeylineGuardian
{
    internal static class LeylineWeaponArt
    {
        /// <summary>
        /// Each mesh, material, texture and sprite made here is appended through Own, so a caller
        /// holding this list can reach all of them. GameObjects are not added, because they live
        /// under the weapon's visual transform.
        /// </summary>
        internal static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Shared materials, made once by Materials. Unity's bool test treats a destroyed material
        /// as false, so destroying metal makes the next Materials call rebuild the whole set.
        /// </summary>
        private static Material metal, edge, crystal, rune, auraMaterial, bronze, dark, stone, engraving;
        /// <summary>
        /// Cache for Atlas holding one remapped copy per pair of source mesh and material. Repeated
        /// Parts that use the same shared mesh with the same metal material reuse one copy instead
        /// of copying again.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Mesh, Material>, Mesh> atlasMeshes =
            new Dictionary<KeyValuePair<Mesh, Material>, Mesh>();
        /// <summary>
        /// Meshes read from weapon-forged-parts.bin: part 0 becomes guardianCrystal and part 1
        /// becomes guardianStone.
        /// </summary>
        private static Mesh guardianCrystal, guardianStone;
        private static Texture2D forgedAlbedo, forgedNormal, forgedResponse, forgedEmission;
        private static Material heartMaterial;
        /// <summary>
        /// Quarter patches of the forged albedo: SteelPatch covers the upper-left and EngravedPatch
        /// the lower-right. Each is .45 wide with a .025 margin, so neighbouring patches keep a .05
        /// gap. Bronze (upper-right) is set inside Atlas, and the crystal patch (lower-left) inside
        /// CrystalAtlas.
        /// </summary>
        private static readonly Rect SteelPatch = new Rect(0.025f, 0.525f, 0.45f, 0.45f);
        private static readonly Rect EngravedPatch = new Rect(0.525f, 0.025f, 0.45f, 0.45f);

        /// <summary>
        /// Registers value in Owned and returns it, so creation and registration fit in one
        /// expression.
        /// </summary>
        private static T Own<T>(T value) where T : UnityEngine.Object { Owned.Add(value); return value; }

        /// <summary>
        /// Creates a child object on the parent's layer at the given local pose, drawing the mesh
        /// with the material. The mesh passes through Atlas first. For the five metal-family
        /// materials that gives a copy whose UVs sit in the material's atlas patch; other materials
        /// get the mesh unchanged.
        /// </summary>
        private static Transform Part(Transform parent, string name, Mesh mesh, Material material, Vector3 position,
            Vector3 scale, Quaternion rotation)
        {
            GameObject part = new GameObject(name);
            part.layer = parent.gameObject.layer;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.transform.localRotation = rotation;
            part.AddComponent<MeshFilter>().sharedMesh = Atlas(mesh, material);
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part.transform;
        }

        /// <summary>
        /// Builds a closed frustum of unit height, y from -.5 to .5, with bottom radius lower and
        /// top radius upper. It is made of one side quad per side plus a triangle fan at each end.
        /// With 6 sides that is 24 triangles and, since Geometry gives every triangle its own
        /// corners, 72 vertices. Cylinder(.5, .5, n) is one unit across, so a Part scale of (w, h,
        /// w) makes it w wide and h tall.
        /// </summary>
        private static Mesh Cylinder(float lower, float upper, int sides)
        {
            Geometry g = new Geometry();
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides, b = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 lowerA = new Vector3(Mathf.Cos(a) * lower, -.5f, Mathf.Sin(a) * lower);
                Vector3 lowerB = new Vector3(Mathf.Cos(b) * lower, -.5f, Mathf.Sin(b) * lower);
                Vector3 upperA = new Vector3(Mathf.Cos(a) * upper, .5f, Mathf.Sin(a) * upper);
                Vector3 upperB = new Vector3(Mathf.Cos(b) * upper, .5f, Mathf.Sin(b) * upper);
                g.Quad(lowerA, upperA, upperB, lowerB);
                g.Triangle(new Vector3(0, -.5f, 0), lowerA, lowerB);
                g.Triangle(new Vector3(0, .5f, 0), upperB, upperA);
            }
            return g.Mesh("Forged tapered cylinder");
        }

        /// <summary>
        /// Draws a six-sided rod from a to b. The unit-diameter cylinder is scaled to width across
        /// and to the distance between the points in length, placed at their midpoint and turned so
        /// its local up follows b - a. For a = (0,0,0), b = (0,.3,0) and width .01, the rod sits at
        /// (0,.15,0) with scale (.01,.3,.01).
        /// </summary>
        private static void Line(Transform root, string name, Vector3 a, Vector3 b, float width, Material material)
        {
            Vector3 d = b - a;
            Part(root, name, Cylinder(.5f, .5f, 6), material, (a + b) * .5f,
                new Vector3(width, d.magnitude, width), Quaternion.FromToRotation(Vector3.up, d));
        }

        /// <summary>
        /// Chisels a three-stroke rune centred on p in the root's XY plane: a vertical stem of
        /// height size and two short branches, whose horizontal sides are flipped by mirror. Stroke
        /// width is size * .035, capped at .0025. For the hammer's size of .02 that gives .0007,
        /// under the cap.
        /// </summary>
        private static void Glyph(Transform root, Vector3 p, float size, float mirror)
        {
            float width = Mathf.Min(.0025f, size * .035f);
            Line(root, "Chiseled rune", p + new Vector3(0, -size * .5f, 0), p + new Vector3(0, size * .5f, 0), width, rune);
            Line(root, "Chiseled rune", p + new Vector3(0, size * .25f, 0), p + new Vector3(size * .33f * mirror, size * .5f, 0), width, rune);
            Line(root, "Chiseled rune", p, p + new Vector3(-size * .31f * mirror, size * .26f, 0), width, rune);
        }

        /// <summary>
        /// Builds a one-unit block from x -.5 to .5 with an octagonal cross-section whose corners
        /// are cut at .35. Rings sit at x -.5, -.4, .4 and .5. The end rings are shrunk to .84 of
        /// the section, so the last .1 at each end slopes inward as a bevel. Each end is closed by
        /// an eight-triangle fan from its centre.
        /// </summary>
        private static Mesh BevelBlock()
        {
            Geometry g = new Geometry();
            Vector3[,] ring = new Vector3[4, 8];
            float[] x = { -.5f, -.4f, .4f, .5f };
            Vector2[] section = {
                new Vector2(-.35f,-.5f), new Vector2(.35f,-.5f), new Vector2(.5f,-.35f), new Vector2(.5f,.35f),
                new Vector2(.35f,.5f), new Vector2(-.35f,.5f), new Vector2(-.5f,.35f), new Vector2(-.5f,-.35f) };
            for (int ring_i = 0; ring_i < 4; ring_i++)
                for (int section_i = 0; section_i < 8; section_i++)
                {
                    float inset = ring_i == 0 || ring_i == 3 ? .84f : 1;
                    ring[ring_i, section_i] = new Vector3(x[ring_i], section[section_i].x * inset, section[section_i].y * inset);
                }
            // Three bands of eight quads join ring 0 to 1, 1 to 2 and 2 to 3. The (s + 1) % 8
            // index closes each band back onto its first corner.
            for (int ring_i = 0; ring_i < 3; ring_i++)
                for (int s = 0; s < 8; s++)
                    g.Quad(ring[ring_i, s], ring[ring_i, (s + 1) % 8], ring[ring_i + 1, (s + 1) % 8], ring[ring_i + 1, s]);
            for (int s = 0; s < 8; s++)
            {
                g.Triangle(new Vector3(-.5f, 0, 0), ring[0, (s + 1) % 8], ring[0, s]);
                g.Triangle(new Vector3(.5f, 0, 0), ring[3, s], ring[3, (s + 1) % 8]);
            }
            return g.Mesh("Beveled forged steel");
        }

        /// <summary>
        /// Returns the existing LeylineCraftArt child if the visual already has one, so repeated
        /// calls build once per visual. Otherwise it makes that child, swaps the visual's meshes
        /// for trimmed copies, adds head, core, claws, light and particles, and turns a hammer head
        /// a quarter turn. It then batches the result. Materials throws here if the shared
        /// materials are not yet built and no suitable material is found.
        /// </summary>
        internal static Transform Build(Transform visual, bool hammer, string folder)
        {
            Transform existing = visual.Find("LeylineCraftArt"); if (existing) return existing;
            Materials(folder, visual);
            GameObject root = new GameObject("LeylineCraftArt"); root.layer = visual.gameObject.layer;
            Transform t = root.transform; t.SetParent(visual, false);
            // Turns the root so its local +y points along the visual's -x. The head built at root
            // height center therefore sits at visual x = -center, for example -1.21 for a hammer.
            t.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.left);
            // Holds the haft copies, which the hammer alignment step below must leave in place.
            HashSet<Transform> removed = new HashSet<Transform>();
            // Walks every mesh under the visual, including inactive ones. The root made above has
            // no children yet, so none of the art built below is visited.
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>(); Mesh source = filter.sharedMesh;
                // Skips entries without a mesh or renderer and any mesh under a WeaponTrail; those
                // are left untouched.
                if (!source || !renderer || filter.GetComponentInParent<WeaponTrail>()) continue;
                // The trimming works on a new mesh copy, so the shared source mesh is not changed.
                Mesh haft = Own(UnityEngine.Object.Instantiate(source)); Vector3[] vertices = haft.vertices;
                // Triangles with any corner past this visual-space x are dropped: -.98 for a
                // hammer and -.6 otherwise. Head centres lie at -1.21 and -.77, so the original
                // weapon's far end is removed where the new head is built.
                float cut = hammer ? -.98f : -.6f;
                for (int sub = 0; sub < haft.subMeshCount; sub++)
                {
                    List<int> kept = new List<int>(); int[] triangles = haft.GetTriangles(sub);
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        bool keep = true;
                        for (int corner = 0; corner < 3; corner++)
                            if (visual.InverseTransformPoint(filter.transform.TransformPoint(vertices[triangles[i + corner]])).x < cut) keep = false;
                        if (keep) { kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]); }
                    }
                    // Only the index list shrinks; unreferenced vertices remain in the copy.
                    haft.SetTriangles(kept.ToArray(), sub);
                }
                haft.RecalculateBounds();
                GameObject part = new GameObject("Native haft render copy"); part.layer = t.gameObject.layer;
                // Parenting to the source without keeping world position gives the copy the
                // source's exact pose. Reparenting to the root with world position kept then
                // leaves it where the original drew.
                part.transform.SetParent(filter.transform, false); part.transform.SetParent(t, true);
                part.AddComponent<MeshFilter>().sharedMesh = haft;
                MeshRenderer copy = part.AddComponent<MeshRenderer>(); copy.sharedMaterials = renderer.sharedMaterials;
                // The copy takes the original's enabled state, and the original is switched off so
                // only the trimmed copy draws. CombineSurfaces later batches only copies that are
                // enabled.
                copy.enabled = renderer.enabled; renderer.enabled = false; removed.Add(part.transform);
            }
            // Stops, clears and hides every particle system already under the visual. The mote and
            // halo systems are added after this loop, so they are not affected.
            foreach (ParticleSystem p in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule em = p.emission; em.enabled = false;
                ParticleSystemRenderer renderer = p.GetComponent<ParticleSystemRenderer>();
                if (renderer) renderer.enabled = false;
            }
            // Root-space height of the head and core centre: 1.21 for a hammer, .77 otherwise.
            // Most offsets in the detail methods are measured from it.
            float center = hammer ? 1.21f : .77f;
            // Every block and cylinder Part in the head shares these two meshes, so Atlas copies
            // each of them at most once per metal material.
            Mesh blockMesh = BevelBlock(), cylinderMesh = Cylinder(.5f, .5f, 16);
            // Order matters here. DetailCore places the crystal that RetainCore measures, and the
            // light, glow and motes are attached to that crystal.
            DetailHead(t, hammer, center, blockMesh, cylinderMesh);
            Transform crystalPart = DetailCore(t, center, hammer);
            RetainCore(t, crystalPart, hammer, center, blockMesh, cylinderMesh);
            Light core = crystalPart.gameObject.AddComponent<Light>(); core.type = LightType.Point;
            core.color = new Color(.66f, .2f, 1); core.range = hammer ? 1f : .7f; core.intensity = .35f;
            core.shadows = LightShadows.None;
            LeylineWeaponGlow glow = crystalPart.gameObject.AddComponent<LeylineWeaponGlow>(); glow.CoreLight = core;
            GameObject motes = new GameObject("Core drifting motes"); motes.layer = t.gameObject.layer;
            // The motes are a child of the crystal, whose scale DetailCore set from the stone
            // mesh's bounds. The local scale of 5, 4, 5 applies on top of that.
            motes.transform.SetParent(crystalPart, false); motes.transform.localScale = new Vector3(5f, 4f, 5f);
            ParticleSystem moteParticles = motes.AddComponent<ParticleSystem>();
            // Stopped and cleared before it is configured, and restarted with Play only after its
            // renderer has a material.
            moteParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = moteParticles.main;
            // At 5 particles a second, each living .8 s, about four motes exist at once, which
            // stays under the cap of 8.
            main.startLifetime = .8f; main.startSpeed = .025f; main.startSize = .009f;
            main.startColor = new Color(.8f, .33f, 1f, .6f); main.maxParticles = 8;
            // Local simulation keeps the motes moving with the crystal as the weapon moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule e = moteParticles.emission; e.rateOverTime = 5;
            ParticleSystem.ShapeModule shape = moteParticles.shape; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = .023f;
            ParticleSystem.ColorOverLifetimeModule color = moteParticles.colorOverLifetime; color.enabled = true;
            // Motes fade in from transparent to .6 alpha over the first quarter of their life,
            // then back to transparent by its end, shifting from a lighter to a deeper violet.
            Gradient fade = new Gradient(); fade.SetKeys(
                new[] { new GradientColorKey(new Color(.7f, .25f, 1), 0), new GradientColorKey(new Color(.6f, .2f, 1), 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.6f, .25f), new GradientAlphaKey(0, 1) });
            color.color = fade;
            // The additive aura material and its orb texture are built once and shared by the
            // motes and halo of every weapon built.
            if (!auraMaterial)
            {
                auraMaterial = Own(new Material(Shader.Find("Legacy Shaders/Particles/Additive")));
                Texture2D orb = Own(new Texture2D(64, 64, TextureFormat.RGBA32, false));
                Color[] pixels = new Color[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // d is the pixel's distance from the texture centre, 1 at the middle of an
                    // edge. Alpha is (1 - d) squared after clamping. The centre pixels get about
                    // .96, d = .5 gives .25, and edges and corners (d of 1 or more) are fully
                    // transparent.
                    float d = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude;
                    float a = Mathf.Pow(Mathf.Clamp01(1 - d), 2f);
                    pixels[y * 64 + x] = new Color(1, 1, 1, a);
                }
                orb.SetPixels(pixels); orb.Apply(); auraMaterial.mainTexture = orb;
                auraMaterial.SetColor("_TintColor", Color.white);
            }
            moteParticles.GetComponent<ParticleSystemRenderer>().sharedMaterial = auraMaterial; moteParticles.Play();
            GameObject aura = new GameObject("Core violet radiance"); aura.layer = t.gameObject.layer;
            aura.transform.SetParent(t, false); aura.transform.localPosition = new Vector3(0, center, 0);
            ParticleSystem halo = aura.AddComponent<ParticleSystem>();
            halo.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // A single still particle: one burst particle at time zero, a cap of one and a rate of
            // one a second. The rate matches the one-second lifetime, so a new particle can follow
            // the last.
            ParticleSystem.MainModule haloMain = halo.main; haloMain.startLifetime = 1f; haloMain.startSpeed = 0;
            haloMain.startSize = hammer ? .28f : .22f; haloMain.startColor = new Color(.6f, .14f, 1f, .1f);
            haloMain.maxParticles = 1; ParticleSystem.EmissionModule burst = halo.emission;
            burst.rateOverTime = 1; burst.SetBursts(new[] { new ParticleSystem.Burst(0, 1) });
            ParticleSystem.ShapeModule haloShape = halo.shape; haloShape.enabled = false;
            halo.GetComponent<ParticleSystemRenderer>().sharedMaterial = auraMaterial;
            halo.Play();
            // For a hammer, the head is built along the root's x and then turned a quarter turn
            // about the vertical axis through its centre.
            if (hammer)
            {
                Transform headAlignment = new GameObject("Hammer head alignment").transform;
                headAlignment.gameObject.layer = t.gameObject.layer;
                headAlignment.SetParent(t, false); headAlignment.localPosition = new Vector3(0, center, 0);
                List<Transform> contents = new List<Transform>();
                // Children are collected first so that reparenting does not change the child list
                // while it is being walked. Haft copies in removed stay under the root and keep
                // their pose.
                foreach (Transform child in t) if (child != headAlignment && !removed.Contains(child)) contents.Add(child);
                // World pose is kept, so nothing moves until the alignment node itself is rotated.
                foreach (Transform child in contents) child.SetParent(headAlignment, true);
                headAlignment.localRotation = Quaternion.Euler(0, 90, 0);
            }
            // Batching runs last so it sees the final transforms, including the hammer rotation.
            CombineSurfaces(t);
            return t;
        }

        /// <summary>
        /// Decodes the image file into a new texture; the 2 by 2 size is replaced by the image's
        /// own. It then wraps the whole image in a sprite with a centred pivot at 100 pixels per
        /// unit, and adds both the texture and the sprite to Owned. File read errors propagate to
        /// the caller.
        /// </summary>
        internal static Sprite LoadIcon(string path)
        {
            Texture2D texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false));
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            return Own(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100));
        }

        /// <summary>
        /// Builds all shared materials, returning at once when metal already exists. A renderer
        /// under visual must have a material with a main texture and a _NormTex property, or this
        /// throws before any file is read. The part meshes and forged textures load before the
        /// metal materials, because NativeMetal binds those textures.
        /// </summary>
        internal static void Materials(string folder, Transform visual)
        {
            if (metal) return;
            Material nativeMetal = null;
            foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material candidate in renderer.sharedMaterials)
                if (candidate && candidate.mainTexture && candidate.HasProperty("_NormTex")) { nativeMetal = candidate; break; }
            if (!nativeMetal) throw new InvalidDataException("Native Palladium surface maps are unavailable");
            ReadGuardianParts(folder);
            ForgedMaps(folder);
            metal = NativeMetal(nativeMetal, "Reforged native worn blue steel", new Color(.88f, .95f, 1.02f), .45f, .44f);
            edge = NativeMetal(nativeMetal, "Scuffed silver striking edges", new Color(1.35f, 1.38f, 1.42f), .62f, .53f);
            bronze = NativeMetal(nativeMetal, "Aged brass socket fittings", new Color(.85f, .82f, .75f), .52f, .4f);
            engraving = NativeMetal(nativeMetal, "Native engraved antique bronze", Color.white, .38f, .35f);
            dark = NativeMetal(nativeMetal, "Recessed oxidized forged iron", new Color(.5f, .55f, .62f), .22f, .26f);
            GuardianAsset asset = Plugin.Instance ? Plugin.Instance.Asset : null;
            crystal = Own(new Material(Shader.Find("Standard"))); crystal.name = "Guardian original textured mana stone";
            // With an asset, the stone material copies its first material. Without one, a Standard
            // material gets the weathered-stone textures from the folder, limited to 512 pixels
            // wide.
            stone = Own(asset != null ? new Material(asset.Materials[0]) : new Material(Shader.Find("Standard")));
            stone.name = "Guardian weathered socket fragments";
            if (asset == null)
                Surface(stone, folder, "weathered-stone-basecolor.png", "weathered-stone-normal-unity.png", 512);
            // The crystal samples the forged albedo and emission textures. Its mesh UVs are
            // squeezed into the lower-left patch by CrystalAtlas, so both maps are read from that
            // patch.
            crystal.mainTexture = forgedAlbedo;
            crystal.color = new Color(.28f, .16f, .46f);
            crystal.SetFloat("_Metallic", 0f); crystal.SetFloat("_Glossiness", 0f);
            crystal.SetTexture("_EmissionMap", forgedEmission);
            // The Standard shader uses the emission map and colour only while the _EMISSION
            // keyword is enabled.
            crystal.SetColor("_EmissionColor", new Color(.25f, .12f, .5f)); crystal.EnableKeyword("_EMISSION");
            stone.color = new Color(.68f, .7f, .75f); stone.SetFloat("_Glossiness", .1f);
            // rune is the stroke material for Glyph lines. It is not in Atlas's metal list, so
            // glyph meshes keep their own UVs.
            rune = Own(new Material(Shader.Find("Unlit/Color"))); rune.name = "Pale violet energy in carved fissures";
            rune.color = new Color(1.15f, .56f, 1.7f);
        }

        /// <summary>
        /// Makes a Standard material tinted by color, binds the forged albedo, normal and response
        /// maps without emission, and sets the metallic and smoothness floats.
        /// </summary>
        private static Material NativeMetal(Material source, string name, Color color, float metallic, float smoothness)
        {
            Material result = Own(new Material(Shader.Find("Standard"))); result.name = name;
            result.color = color; BindForgedMaps(result, false);
            result.SetFloat("_Metallic", metallic); result.SetFloat("_Glossiness", smoothness);
            return result;
        }

        /// <summary>
        /// Loads the albedo in sRGB and the normal map in linear space, each limited to size pixels
        /// wide. _NORMALMAP must be enabled for the Standard shader to sample _BumpMap.
        /// </summary>
        private static void Surface(Material material, string folder, string albedo, string normal, int size)
        {
            material.mainTexture = SurfaceTexture(Path.Combine(folder, albedo), false, size);
            material.SetTexture("_BumpMap", SurfaceTexture(Path.Combine(folder, normal), true, size));
            material.EnableKeyword("_NORMALMAP");
        }

        /// <summary>
        /// Loads an image with mipmaps, in linear or sRGB space. An image no wider than maximum is
        /// kept as loaded. A wider one is blitted into a maximum by maximum temporary render
        /// target, read back into a new texture, and the decoded original is destroyed. Apply(true,
        /// true) rebuilds mipmaps and releases the CPU copy, so the result can no longer be read
        /// from script.
        /// </summary>
        private static Texture2D SurfaceTexture(string file, bool linear, int maximum)
        {
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            ImageConversion.LoadImage(source, File.ReadAllBytes(file));
            source.name = Path.GetFileName(file);
            if (source.width <= maximum)
            {
                source.wrapMode = TextureWrapMode.Repeat; source.anisoLevel = 4; source.Apply(true, true);
                return Own(source);
            }
            // The render target's read/write mode follows linear, so the blit adds or removes no
            // gamma conversion.
            RenderTexture temp = RenderTexture.GetTemporary(maximum, maximum, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            // ReadPixels reads from whatever target is active. The finally block restores the
            // previous target and frees the temporary even if reading fails.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temp); RenderTexture.active = temp;
                Texture2D output = Own(new Texture2D(maximum, maximum, TextureFormat.RGBA32, true, linear));
                output.name = source.name;
                // For example, a 4096-wide map with maximum 2048 comes out 2048 by 2048. Because
                // the target is square, a non-square source is stretched to square.
                output.ReadPixels(new Rect(0, 0, maximum, maximum), 0, 0); output.Apply(true, true);
                output.wrapMode = TextureWrapMode.Repeat; output.anisoLevel = 4;
                return output;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); UnityEngine.Object.Destroy(source); }
        }

        /// <summary>
        /// Reads the binary part file: the four-character tag LGWP and the integers 1 and 2, then
        /// two parts. Each part holds a vertex count and an index count, followed by positions
        /// (three floats), normals (three floats), UVs (two floats) and int indices, all
        /// little-endian as BinaryReader reads them. A bad header, count or index, or any trailing
        /// bytes, throws InvalidDataException.
        /// </summary>
        private static void ReadGuardianParts(string folder)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "weapon-forged-parts.bin"))))
            {
                if (new string(reader.ReadChars(4)) != "LGWP" || reader.ReadInt32() != 1 || reader.ReadInt32() != 2)
                    throw new InvalidDataException("Invalid weapon stone geometry");
                for (int part = 0; part < 2; part++)
                {
                    int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                    // Counts must describe at least one triangle, stay within 30000 vertices and
                    // 90000 indices, and form whole triangles. A minimal part with three vertices
                    // and three indices takes 8 + 36 + 36 + 24 + 12 = 116 bytes.
                    if (vertexCount < 3 || vertexCount > 30000 || indexCount < 3 || indexCount > 90000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid weapon stone counts");
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uv = new Vector2[vertexCount];
                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < vertexCount; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < indexCount; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                        // Each index is checked against this part's own vertex count, so every
                        // stored index names a vertex of this part.
                        if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Weapon stone index out of range");
                    }
                    Mesh mesh = Own(new Mesh()); mesh.name = part == 0 ? "Guardian original chest crystal" : "Guardian original stone socket";
                    mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = triangles;
                    mesh.RecalculateBounds(); mesh.RecalculateTangents();
                    if (part == 0) guardianCrystal = mesh; else guardianStone = mesh;
                }
                // The stream must end exactly after the second part.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unexpected weapon stone trailing data");
            }
        }

        /// <summary>
        /// Remaps only the five metal-family materials; any other material gets the original mesh
        /// back. Each remap copies the mesh, clamps every UV into 0 to 1 and scales it into the
        /// material's patch: engraving to the lower-right, bronze to the upper-right, the rest to
        /// the upper-left. For example, UV (.5, 1.3) under SteelPatch becomes (.025 + .5 * .45,
        /// .525 + 1 * .45) = (.25, .975).
        /// </summary>
        private static Mesh Atlas(Mesh original, Material material)
        {
            if (material != metal && material != edge && material != dark && material != bronze && material != engraving) return original;
            KeyValuePair<Mesh, Material> key = new KeyValuePair<Mesh, Material>(original, material);
            Mesh mapped; if (atlasMeshes.TryGetValue(key, out mapped)) return mapped;
            mapped = Own(UnityEngine.Object.Instantiate(original));
            mapped.name = original.name + " / native atlas mapped";
            Vector2[] uv = mapped.uv; Rect patch = material == engraving ? EngravedPatch
                : material == bronze ? new Rect(.525f, .525f, .45f, .45f) : SteelPatch;
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(patch.x + Mathf.Clamp01(uv[i].x) * patch.width,
                patch.y + Mathf.Clamp01(uv[i].y) * patch.height);
            // Tangents are rebuilt to follow the new UVs. The copy is cached so later Parts with
            // the same mesh and material share it.
            mapped.uv = uv; mapped.RecalculateTangents(); atlasMeshes.Add(key, mapped); return mapped;
        }

        /// <summary>One continuous circular bronze torus, not four independently facetted rods.</summary>
        private static Mesh SocketRing(float x, float y, float tube)
        {
            // Sweeps an eight-sided tube of radius tube around an ellipse in the XY plane, with
            // half-width x and half-height y, in 32 steps. The tube offset is added to both
            // half-axes, so the cross-section spans the ring's radial direction and z. 32 by 8
            // quads give 512 triangles. DetailHead uses .147 by .168, the same ellipse its clasps
            // and the hammer claws are placed on.
            Geometry g = new Geometry(); const int rings = 32, sides = 8;
            for (int i = 0; i < rings; i++) for (int j = 0; j < sides; j++)
            {
                float a = i * Mathf.PI * 2 / rings, b = (i + 1) * Mathf.PI * 2 / rings;
                float c = j * Mathf.PI * 2 / sides, d = (j + 1) * Mathf.PI * 2 / sides;
                g.Quad(new Vector3(Mathf.Sin(a) * (x + Mathf.Cos(d) * tube), Mathf.Cos(a) * (y + Mathf.Cos(d) * tube), Mathf.Sin(d) * tube),
                    new Vector3(Mathf.Sin(b) * (x + Mathf.Cos(d) * tube), Mathf.Cos(b) * (y + Mathf.Cos(d) * tube), Mathf.Sin(d) * tube),
                    new Vector3(Mathf.Sin(b) * (x + Mathf.Cos(c) * tube), Mathf.Cos(b) * (y + Mathf.Cos(c) * tube), Mathf.Sin(c) * tube),
                    new Vector3(Mathf.Sin(a) * (x + Mathf.Cos(c) * tube), Mathf.Cos(a) * (y + Mathf.Cos(c) * tube), Mathf.Sin(c) * tube));
            }
            return g.Mesh("Continuous forged crystal socket");
        }

        /// <summary>
        /// Places the fixed frame around the core. Both weapons get a neck and two ferrules below
        /// center. A hammer then gets faces, plaques, pins, shoulders, gussets and two socket
        /// rings; a mace gets six ribs with crowns and a finial. Both end with four stone fragments
        /// around the neck. Every position is offset from center on the root's y axis, so changing
        /// center moves the whole head.
        /// </summary>
        private static void DetailHead(Transform t, bool hammer, float center, Mesh block, Mesh cylinder)
        {
            Part(t, "Recessed socket neck", cylinder, dark, new Vector3(0, center - .25f, 0), new Vector3(.12f, .2f, .12f), Quaternion.identity);
            foreach (float height in new[] { -.29f, -.235f })
                Part(t, "Engraved socket ferrule", cylinder, bronze, new Vector3(0, center + height, 0), new Vector3(.14f, .025f, .14f), Quaternion.identity);
            if (hammer)
            {
                // side mirrors each striking face along the root's x. The face block sits at x =
                // ±.287, with the rim at ±.358 and the inset at ±.39.
                foreach (float side in new[] { -1f, 1f })
                {
                    Part(t, "Beveled striking face", block, metal, new Vector3(side * .287f, center, 0), new Vector3(.19f, .34f, .29f), Quaternion.identity);
                    Part(t, "Recessed cheek layering", block, dark, new Vector3(side * .279f, center, 0), new Vector3(.19f, .365f, .285f), Quaternion.identity);
                    Part(t, "Raised impact rim", block, edge, new Vector3(side * .358f, center, 0), new Vector3(.055f, .39f, .365f), Quaternion.identity);
                    Part(t, "Chipped striking inset", block, metal, new Vector3(side * .39f, center, 0), new Vector3(.018f, .285f, .27f), Quaternion.identity);
                    foreach (float z in new[] { -.144f, .144f })
                    {
                        // Plaques face +z. The one on the -z side is turned 180 degrees about y so
                        // it also faces outward.
                        Quaternion facing = Quaternion.Euler(0, z < 0 ? 180 : 0, 0);
                        Vector3 plaqueCenter = new Vector3(side * .257f, center, z);
                        Part(t, "Cheek plaque bevel", Plaque(false), bronze, plaqueCenter, Vector3.one, facing);
                        // The bevel frame and the engraved face share one pose. The face is flat
                        // at z .003 inside the frame's opening and uses the engraving material,
                        // which Atlas maps to the lower-right patch.
                        Part(t, "Engraved bronze cheek", Plaque(true), engraving, plaqueCenter, Vector3.one, facing);
                        foreach (float pin in new[] { -.115f, .115f })
                        {
                            // Standoff, washer and pin are stacked outward from the plaque at
                            // Sign(z) times .001, .007 and .01, so on either face each part sits
                            // just proud of the one beneath it.
                            Part(t, "Through-bolt cheek standoff", cylinder, dark, new Vector3(side * .26f, center + pin, z + Mathf.Sign(z) * .001f), new Vector3(.017f, .03f, .017f), Quaternion.Euler(90, 0, 0));
                            Part(t, "Hammer cheek steel pin", cylinder, edge, new Vector3(side * .26f, center + pin, z + Mathf.Sign(z) * .01f), new Vector3(.025f, .008f, .025f), Quaternion.Euler(90, 0, 0));
                            Part(t, "Pin inset washer", cylinder, dark, new Vector3(side * .26f, center + pin, z + Mathf.Sign(z) * .007f), new Vector3(.038f, .005f, .038f), Quaternion.Euler(90, 0, 0));
                        }
                    }
                }
                foreach (float height in new[] { -.17f, .17f })
                    foreach (float z in new[] { -.135f, .135f })
                    {
                        Part(t, "Sloped cage shoulder", block, metal, new Vector3(0, center + height, z), new Vector3(.43f, .038f, .05f),
                            Quaternion.Euler(0, 0, height > 0 ? -4 : 4));
                        // Piping runs along x at 94 percent of the shoulder height and 1.15 times
                        // its z, just outside the shoulder bar.
                        Line(t, "Socket bronze piping", new Vector3(-.16f, center + height * .94f, z * 1.15f),
                            new Vector3(.16f, center + height * .94f, z * 1.15f), .009f, bronze);
                    }
                foreach (float side in new[] { -1f, 1f })
                {
                    foreach (float height in new[] { -.158f, .158f })
                        foreach (float z in new[] { -.125f, .125f })
                        {
                            Part(t, "Joined crossbar gusset", block, metal, new Vector3(side * .208f, center + height, z), new Vector3(.07f, .065f, .065f), Quaternion.identity);
                            Part(t, "Seated gusset rivet", cylinder, bronze, new Vector3(side * .208f, center + height, Mathf.Sign(z) * .159f), new Vector3(.017f, .014f, .017f), Quaternion.Euler(90, 0, 0));
                        }
                }
                Mesh ring = SocketRing(.147f, .168f, .012f);
                foreach (float z in new[] { -.15f, .15f })
                {
                    Part(t, "Continuous runic socket", ring, bronze, new Vector3(0, center, z), Vector3.one, Quaternion.identity);
                    for (int i = 0; i < 8; i++)
                    {
                        // Clasps sit at 22.5, 67.5 and on up to 337.5 degrees on the ring's
                        // ellipse, each rotated to follow its angle. The even ones (22.5, 112.5,
                        // 202.5 and 292.5) also get a glyph .017 further out in z.
                        float a = (i * 45 + 22.5f) * Mathf.Deg2Rad;
                        Vector3 p = new Vector3(Mathf.Sin(a) * .147f, center + Mathf.Cos(a) * .168f, z);
                        Part(t, "Attached socket clasp", block, metal, p, new Vector3(.03f, .033f, .024f), Quaternion.Euler(0, 0, -i * 45 - 22.5f));
                        if (i % 2 == 0) Glyph(t, p + new Vector3(0, 0, Mathf.Sign(z) * .017f), .02f, 1);
                    }
                }
            }
            else
            {
                // Mace branch: six rib copies every 60 degrees starting at 30. Each gets two edge
                // ridges and two root rivets, all turned by the same q.
                Mesh rib = CompactRib();
                for (int rib_i = 0; rib_i < 6; rib_i++)
                {
                    Quaternion q = Quaternion.Euler(0, rib_i * 60 + 30, 0);
                    Part(t, "Compact forged cage rib", rib, metal, new Vector3(0, center, 0), Vector3.one, q);
                    // These points follow the rib's outer profile on its +z face, at z .013, half
                    // the rib's thickness.
                    Vector3 lower = q * new Vector3(.125f, -.09f, .013f);
                    Vector3 middle = q * new Vector3(.15f, .045f, .013f);
                    Vector3 upper = q * new Vector3(.1f, .123f, .013f);
                    Line(t, "Worn rib lower ridge", lower + Vector3.up * center, middle + Vector3.up * center, .006f, edge);
                    Line(t, "Worn rib upper ridge", middle + Vector3.up * center, upper + Vector3.up * center, .006f, edge);
                    foreach (float y in new[] { -.115f, .12f })
                    {
                        Vector3 rivet = q * new Vector3(.083f, y, 0) + Vector3.up * center;
                        Part(t, "Rib root copper rivet", cylinder, bronze, rivet, new Vector3(.016f, .025f, .016f), q * Quaternion.Euler(90, 0, 0));
                    }
                }
                // The crown heights -.139 and .145 match the heights RetainCore uses for the
                // mace's claw roots.
                foreach (float height in new[] { -.139f, .145f })
                {
                    Part(t, "Core retaining crown", cylinder, metal, new Vector3(0, center + height, 0), new Vector3(.154f, .043f, .154f), Quaternion.identity);
                    Part(t, "Engraved crown band", cylinder, bronze, new Vector3(0, center + height, 0), new Vector3(.164f, .016f, .164f), Quaternion.identity);
                }
                Part(t, "Mace split crown finial", cylinder, edge, new Vector3(0, center + .182f, 0), new Vector3(.062f, .035f, .062f), Quaternion.identity);
            }
            // Four fragments at 30, 120, 210 and 300 degrees sit a little below center, at radius
            // .09 for a hammer or .055 for a mace. Each is tilted and turned to its own angle.
            for (int i = 0; i < 4; i++)
            {
                float a = (i * 90 + 30) * Mathf.Deg2Rad, radius = hammer ? .09f : .055f;
                Part(t, "Bound Guardian socket remnant", guardianStone, stone, new Vector3(Mathf.Cos(a) * radius, center - (hammer ? .12f : .105f), Mathf.Sin(a) * radius),
                    hammer ? new Vector3(.1f, .09f, .085f) : new Vector3(.065f, .055f, .055f),
                    Quaternion.Euler(8, i * 90, 15));
            }
        }

        /// <summary>
        /// Scales the file crystal so its bounding box becomes .235 by .35 by .215 for a hammer, or
        /// .135 by .245 by .13 otherwise, whatever the mesh's own units. If the source were 2 units
        /// tall, the hammer's y scale would be .35 / 2 = .175. The core uses a CrystalAtlas copy,
        /// gets its heart overlay, and is returned for the light and effects.
        /// </summary>
        private static Transform DetailCore(Transform t, float center, bool hammer)
        {
            Bounds source = guardianCrystal.bounds;
            Vector3 scale = hammer ? new Vector3(.235f / source.size.x, .35f / source.size.y, .215f / source.size.z)
                : new Vector3(.135f / source.size.x, .245f / source.size.y, .13f / source.size.z);
            Transform core = Part(t, "Leyline Core", CrystalAtlas(guardianCrystal), crystal,
                new Vector3(0, center, 0), scale, Quaternion.Euler(0, 13, -9));
            CoreHeart(core);
            return core;
        }

        /// <summary>
        /// Builds the octagonal cheek plaque centred on the origin and facing +z. With inset it is
        /// a flat eight-triangle face at z .003 that fills the inner octagon (.118 by .235).
        /// Otherwise it is a frame ring from that inner edge out to .139 by .262 at z .006, an
        /// outer wall down to z -.006 and a back fan, leaving the front opening for the inset face.
        /// </summary>
        private static Mesh Plaque(bool inset)
        {
            Vector2[] section = { new Vector2(-.4f,-.5f), new Vector2(.4f,-.5f), new Vector2(.5f,-.4f), new Vector2(.5f,.4f),
                new Vector2(.4f,.5f), new Vector2(-.4f,.5f), new Vector2(-.5f,.4f), new Vector2(-.5f,-.4f) };
            Geometry g = new Geometry();
            for (int i = 0; i < section.Length; i++)
            {
                Vector2 q = section[i], r = section[(i + 1) % section.Length];
                Vector3 innerA = new Vector3(q.x * .118f, q.y * .235f, .003f), innerB = new Vector3(r.x * .118f, r.y * .235f, .003f);
                if (inset) { g.Triangle(new Vector3(0, 0, .003f), innerA, innerB); continue; }
                Vector3 frameA = new Vector3(q.x * .139f, q.y * .262f, .006f), frameB = new Vector3(r.x * .139f, r.y * .262f, .006f);
                Vector3 backA = new Vector3(frameA.x, frameA.y, -.006f), backB = new Vector3(frameB.x, frameB.y, -.006f);
                g.Quad(frameA, frameB, innerB, innerA); g.Quad(backA, backB, frameB, frameA);
                g.Triangle(new Vector3(0, 0, -.006f), backB, backA);
            }
            Mesh mesh = g.Mesh(inset ? "Seated engraved face" : "Solid bevel frame with inset opening");
            if (inset)
            {
                Vector2[] uv = mesh.uv; Vector3[] vertices = mesh.vertices;
                // The face's UVs become a planar map across the inner octagon: x / .118 + .5 and y
                // / .235 + .5 run from 0 to 1. The corner (.059, .094) maps to (1, .9), which
                // Atlas then moves to (.975, .43) in the engraved patch.
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(vertices[i].x / .118f + .5f, vertices[i].y / .235f + .5f);
                mesh.uv = uv;
            }
            return mesh;
        }

        /// <summary>
        /// Builds claws from fixed frame points to the crystal, plus a cradle under it. Crystal
        /// vertices are first brought into parent space through the core's transform, which
        /// includes its scale and tilt. Hammer claws start at 67.5, 157.5, 247.5 and 337.5 degrees
        /// on the socket ellipse in both ring planes, the odd clasp positions. Mace claws start at
        /// 30, 150 and 270 degrees, radius .072, at both crown heights. Each claw runs to its
        /// nearest crystal vertex.
        /// </summary>
        private static void RetainCore(Transform parent, Transform core, bool hammer, float center, Mesh block, Mesh cylinder)
        {
            Vector3[] vertices = core.GetComponent<MeshFilter>().sharedMesh.vertices;
            Vector3[] stonePoints = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) stonePoints[i] = parent.InverseTransformPoint(core.TransformPoint(vertices[i]));
            if (hammer)
            {
                foreach (float height in new[] { -.15f, .15f })
                    for (int side = 0; side < 4; side++)
                    {
                        float a = (67.5f + side * 90) * Mathf.Deg2Rad;
                        Vector3 root = new Vector3(Mathf.Sin(a) * .147f, center + Mathf.Cos(a) * .168f, height);
                        Retainer(parent, root, ClosestStoneVertex(stonePoints, root), .018f, block, cylinder);
                    }
            }
            else
            {
                foreach (float height in new[] { -.139f, .145f })
                    for (int i = 0; i < 3; i++)
                    {
                        float a = (i * 120 + 30) * Mathf.Deg2Rad;
                        Vector3 root = new Vector3(Mathf.Cos(a) * .072f, center + height, Mathf.Sin(a) * .072f);
                        Retainer(parent, root, ClosestStoneVertex(stonePoints, root), .012f, block, cylinder);
                    }
            }
            // The cradle seat is the crystal's lowest vertex in parent space. A rod rises to it
            // from below the head centre (.185 below for a hammer, .139 for a mace), and a block
            // is set at the seat.
            Vector3 seat = stonePoints[0];
            foreach (Vector3 v in stonePoints) if (v.y < seat.y) seat = v;
            Vector3 support = new Vector3(0, center - (hammer ? .185f : .139f), 0);
            Line(parent, "Solid core cradle", support, seat, .048f, metal);
            Part(parent, "Cradle stone seat", block, dark, seat, new Vector3(.06f, .027f, .06f), Quaternion.identity);
        }

        /// <summary>
        /// Returns the vertex with the smallest squared distance to root, keeping the first one on
        /// ties. The part reader requires at least three vertices, so vertices[0] exists for the
        /// crystal.
        /// </summary>
        private static Vector3 ClosestStoneVertex(Vector3[] vertices, Vector3 root)
        {
            Vector3 best = vertices[0]; float distance = float.MaxValue;
            foreach (Vector3 vertex in vertices)
            {
                float d = (vertex - root).sqrMagnitude;
                if (d < distance) { distance = d; best = vertex; }
            }
            return best;
        }

        /// <summary>
        /// Builds one claw under its own child object. A bronze root segment runs to an elbow 57
        /// percent of the way to contact, nudged .01 up when root is above contact and down
        /// otherwise. A thinner metal finger, 82 percent of the width, runs from there to the
        /// contact. An anchor pin at root and a jaw block at contact are both aligned with the
        /// root-to-contact direction.
        /// </summary>
        private static void Retainer(Transform parent, Vector3 root, Vector3 contact, float width, Mesh block, Mesh cylinder)
        {
            Transform claw = new GameObject("Stone retaining claw").transform;
            claw.gameObject.layer = parent.gameObject.layer;
            claw.SetParent(parent, false);
            Vector3 direction = contact - root;
            Vector3 elbow = root + direction * .57f + Vector3.up * (root.y > contact.y ? .01f : -.01f);
            Line(claw, "Forged claw root", root, elbow, width, bronze);
            Line(claw, "Forged claw finger", elbow, contact, width * .82f, metal);
            Part(claw, "Frame anchor pin", cylinder, edge, root, new Vector3(width * 1.65f, width * .85f, width * 1.65f),
                Quaternion.FromToRotation(Vector3.up, direction));
            Part(claw, "Stone contact jaw", block, metal, contact, new Vector3(width * 1.5f, width * 1.8f, width * 1.4f),
                Quaternion.FromToRotation(Vector3.up, direction));
        }

        /// <summary>
        /// Extrudes a seven-point outline in XY by ±.013 in z. Each side is capped with a fan from
        /// (.09, 0) pushed out to ±.017, so the faces bulge slightly. The outline spans x .065 to
        /// .155, so the rib stands off from the axis it is rotated around.
        /// </summary>
        private static Mesh CompactRib()
        {
            Vector2[] section = { new Vector2(.065f, -.14f), new Vector2(.098f, -.125f), new Vector2(.148f, -.05f),
                new Vector2(.155f, .06f), new Vector2(.097f, .145f), new Vector2(.065f, .14f), new Vector2(.085f, .005f) };
            Geometry g = new Geometry();
            for (int i = 0; i < section.Length; i++)
            {
                Vector2 p = section[i], q = section[(i + 1) % section.Length];
                g.Quad(new Vector3(p.x, p.y, -.013f), new Vector3(q.x, q.y, -.013f), new Vector3(q.x, q.y, .013f), new Vector3(p.x, p.y, .013f));
                g.Triangle(new Vector3(.09f, 0, -.017f), new Vector3(q.x, q.y, -.013f), new Vector3(p.x, p.y, -.013f));
                g.Triangle(new Vector3(.09f, 0, .017f), new Vector3(p.x, p.y, .013f), new Vector3(q.x, q.y, .013f));
            }
            return g.Mesh("Compact curved cage rib");
        }

        /// <summary>
        /// Merges the renderers under root into one mesh per material. Each enabled renderer with a
        /// mesh is collected, and each non-empty submesh that has a material joins that material's
        /// group with a transform into root space. Afterwards the collected renderers are disabled,
        /// while their objects stay in place. Renderers that were already disabled, such as haft
        /// copies whose originals were off, are left as they are.
        /// </summary>
        private static void CombineSurfaces(Transform root)
        {
            Dictionary<Material, List<CombineInstance>> groups = new Dictionary<Material, List<CombineInstance>>();
            List<MeshRenderer> sources = new List<MeshRenderer>();
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!renderer.enabled || !filter || !filter.sharedMesh) continue;
                Mesh mesh = filter.sharedMesh; Material[] materials = renderer.sharedMaterials;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    if (sub >= materials.Length || !materials[sub] || mesh.GetIndexCount(sub) == 0) continue;
                    List<CombineInstance> list;
                    if (!groups.TryGetValue(materials[sub], out list)) { list = new List<CombineInstance>(); groups.Add(materials[sub], list); }
                    // The matrix maps the part's local space into root's local space, so the batch
                    // object at root's origin draws every part where it was.
                    list.Add(new CombineInstance { mesh = mesh, subMeshIndex = sub,
                        transform = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix });
                }
                sources.Add(renderer);
            }
            foreach (KeyValuePair<Material, List<CombineInstance>> item in groups)
            {
                Mesh combined = Own(new Mesh()); combined.name = "Batched weapon / " + item.Key.name;
                // 32-bit indices let a batch exceed 65535 vertices. All submeshes merge into one,
                // and the matrices are applied to the vertices.
                combined.indexFormat = IndexFormat.UInt32; combined.CombineMeshes(item.Value.ToArray(), true, true);
                combined.RecalculateBounds();
                GameObject batch = new GameObject(combined.name); batch.layer = root.gameObject.layer;
                batch.transform.SetParent(root, false);
                batch.AddComponent<MeshFilter>().sharedMesh = combined;
                batch.AddComponent<MeshRenderer>().sharedMaterial = item.Key;
            }
            // Sources are switched off only after all batches exist, so each surface draws exactly
            // once.
            foreach (MeshRenderer renderer in sources) renderer.enabled = false;
        }

        /// <summary>
        /// Adds a glowing shell over the core: a copy of the core mesh pushed .004 outward along
        /// normals averaged over coincident vertices, so split seams move together instead of
        /// opening. Vertex colours are brightest around the middle height. The additive heart
        /// material, textured with the forged emission map, is made once and shared.
        /// </summary>
        private static void CoreHeart(Transform core)
        {
            if (!heartMaterial)
            {
                heartMaterial = Own(new Material(Shader.Find("Legacy Shaders/Particles/Additive")));
                heartMaterial.name = "Radiant heart following stone facets";
                heartMaterial.mainTexture = forgedEmission;
                heartMaterial.SetColor("_TintColor", new Color(.9f, .8f, 1, 1));
                heartMaterial.SetFloat("_InvFade", 10000);
            }
            Mesh source = core.GetComponent<MeshFilter>().sharedMesh;
            Mesh heart = Own(UnityEngine.Object.Instantiate(source));
            heart.name = "Core radiance surface";
            Vector3[] vertices = heart.vertices, normals = heart.normals;
            Color32[] colors = new Color32[vertices.Length]; Bounds b = heart.bounds;
            Dictionary<Vector3, Vector3> weldedNormals = new Dictionary<Vector3, Vector3>();
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 key = WeldKey(vertices[i]);
                Vector3 sum;
                weldedNormals.TryGetValue(key, out sum);
                weldedNormals[key] = sum + normals[i];
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = vertices[i] - b.center;
                // mid is a bell curve over height from the bounds centre. It is 1 at the centre,
                // about .37 at .26 of the height away, and about .025 at the top or bottom, where
                // alpha becomes .12 + .88 * .025, about .14.
                float mid = Mathf.Exp(-Mathf.Pow(p.y / (b.size.y * .26f), 2f));
                // The offset is in the mesh's own units, before the core's scale applies, because
                // the heart is placed as a child of the core at identity pose.
                vertices[i] += weldedNormals[WeldKey(vertices[i])].normalized * .004f;
                colors[i] = new Color(.45f + .55f * mid, .28f + .72f * mid, 1, .12f + .88f * mid);
            }
            heart.vertices = vertices; heart.colors32 = colors; heart.RecalculateBounds();
            Part(core, "Radiant stone heart", heart, heartMaterial, Vector3.zero, Vector3.one, Quaternion.identity);
        }

        /// <summary>
        /// Rounds each coordinate to steps of .00001, so positions that round to the same key share
        /// one summed normal. For example, x = .123454 and x = .123446 both give 12345.
        /// </summary>
        private static Vector3 WeldKey(Vector3 p)
        {
            return new Vector3(Mathf.Round(p.x * 100000), Mathf.Round(p.y * 100000), Mathf.Round(p.z * 100000));
        }

        /// <summary>
        /// Loads the four forged textures unless all four already exist. The albedo is decoded at
        /// full size in sRGB with mipmaps, and an exception is thrown if it does not decode. The
        /// normal and response maps load in linear space and the emission map in sRGB through
        /// SurfaceTexture, each limited to 2048 pixels wide.
        /// </summary>
        private static void ForgedMaps(string folder)
        {
            if (forgedAlbedo && forgedNormal && forgedResponse && forgedEmission) return;
            forgedAlbedo = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, false));
            forgedAlbedo.name = "Leyline bespoke four-surface albedo";
            if (!ImageConversion.LoadImage(forgedAlbedo, File.ReadAllBytes(Path.Combine(folder, "leyline-forged-surfaces.png")), false))
                throw new InvalidDataException("Weapon surface atlas could not load");
            forgedAlbedo.anisoLevel = 8; forgedAlbedo.Apply(true, true);
            forgedNormal = SurfaceTexture(Path.Combine(folder, "leyline-forged-normal.png"), true, 2048);
            forgedResponse = SurfaceTexture(Path.Combine(folder, "leyline-forged-response.png"), true, 2048);
            forgedEmission = SurfaceTexture(Path.Combine(folder, "leyline-forged-emission.png"), false, 2048);
        }

        /// <summary>
        /// Binds the forged albedo, normal and response maps to a Standard material; the keywords
        /// make the shader sample the normal and metallic-gloss maps. With crystalSurface, the
        /// normal map is weaker (.12 instead of .23), emission from the forged emission map is
        /// turned on, and glossy reflections and specular highlights are switched off.
        /// </summary>
        private static void BindForgedMaps(Material material, bool crystalSurface)
        {
            material.mainTexture = forgedAlbedo;
            material.SetTexture("_BumpMap", forgedNormal);
            material.SetFloat("_BumpScale", crystalSurface ? .12f : .23f); material.EnableKeyword("_NORMALMAP");
            material.SetTexture("_MetallicGlossMap", forgedResponse); material.EnableKeyword("_METALLICGLOSSMAP");
            material.SetFloat("_GlossMapScale", 1); if (crystalSurface)
            {
                material.SetTexture("_EmissionMap", forgedEmission); material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(1.5f, 1.5f, 1.8f));
                material.SetFloat("_GlossyReflections", 0); material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); material.SetFloat("_SpecularHighlights", 0);
            }
        }

        /// <summary>
        /// Copies the mesh and stretches its UV range to fill the lower-left atlas patch. Each
        /// coordinate is normalised by the mesh's own UV bounds, then scaled by .45 and offset by
        /// .025. If the UVs span .2 to .6 in x, a UV x of .4 becomes .025 + .5 * .45 = .25.
        /// </summary>
        private static Mesh CrystalAtlas(Mesh original)
        {
            Mesh mesh = Own(UnityEngine.Object.Instantiate(original)); Vector2[] uv = mesh.uv;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector2 p in uv) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            Vector2 extent = max - min;
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(.025f + (uv[i].x - min.x) / extent.x * .45f,
                .025f + (uv[i].y - min.y) / extent.y * .45f);
            mesh.uv = uv; mesh.RecalculateTangents(); return mesh;
        }

        /// <summary>
        /// Collects flat-shaded triangles. Each triangle gets three new vertices, so
        /// RecalculateNormals in Mesh gives one normal per face and edges stay hard.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> triangles = new List<int>();
            internal void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                int start = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                Vector3 n = Vector3.Cross(b - a, c - a);
                // UVs are projected onto the plane facing the normal's largest axis, giving each
                // face a planar mapping. The normal need not be unit length, since only its
                // direction is compared.
                uv.Add(ProjectUV(a, n)); uv.Add(ProjectUV(b, n)); uv.Add(ProjectUV(c, n));
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }
            private static Vector2 ProjectUV(Vector3 p, Vector3 n)
            {
                // For a face normal (0, 0, 2) the last branch applies, and p = (.2, -.1, .5) maps
                // to (.7, .4). Ties between axes fall through to the later branches. Adding .5
                // moves coordinates of unit meshes, which span -.5 to .5, into 0 to 1.
                n = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                Vector2 q = n.x > n.y && n.x > n.z ? new Vector2(p.z, p.y)
                    : n.y > n.z ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y);
                return q + Vector2.one * .5f;
            }
            /// <summary>
            /// Splits the quad along its a-c diagonal. Corners must follow one winding order,
            /// because that order sets which way the face points.
            /// </summary>
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Triangle(a, b, c); Triangle(a, c, d); }
            internal Mesh Mesh(string name)
            {
                Mesh m = LeylineWeaponArt.Own(new Mesh()); m.name = name;
                m.SetVertices(vertices); m.SetUVs(0, uv); m.SetTriangles(triangles, 0); m.RecalculateNormals();
                m.RecalculateBounds(); return m;
            }
        }
    }
}
