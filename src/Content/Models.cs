/*
 * Loads OBJ meshes embedded as assembly resources and parses each into a Unity mesh with one
 * submesh per material name. Each mesh and its slot names are cached by model name, so every later
 * call shares the same mesh instance. Callers can attach that mesh as a new child object, swap it
 * into an existing MeshFilter, strip a prefab's other renderers, resize a prefab's pickup or plant
 * collider to the model's scaled bounds, or bake many placements of it into one combined mesh.
 * Materials are built per color from a template material, using a shared point-filtered noise
 * texture, and are cached. Wind variants are cloned from a given material and cached by shader,
 * sway values and color. Any slot missing from a model's color map renders magenta.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace Elvatec.Content
{
    internal static class Models
    {
        /// <summary>
        /// Entries are added only after a successful load, so a missing resource is looked up and
        /// logged again on every call.
        /// </summary>
        private static readonly Dictionary<string, (Mesh mesh, string[] slots)> Cache = new Dictionary<string, (Mesh, string[])>();
        /// <summary>
        /// Keyed by the exact Color value, so colors that differ only by tiny float amounts each
        /// get their own material.
        /// </summary>
        private static readonly Dictionary<Color, Material> Materials = new Dictionary<Color, Material>();
        private static readonly Dictionary<string, Material> WindMaterials = new Dictionary<string, Material>();
        /// <summary>
        /// Filled on the first MaterialFor call and reused for every later material.
        /// </summary>
        private static Material template;
        internal const float MinimumPickupFootprint = 0.6f, MinimumFruitFootprint = 0.25f;
        public const string ModelChildName = "km_model";
        internal const float MinimumPlantCollider = 0.35f;

        /// <summary>
        /// Returns null when the model cannot be loaded. ModelRef.Scale times extraScale is treated
        /// as a world scale and divided by the parent's lossy scale, so the model's size does not
        /// depend on the parent. For example, a parent lossy scale of 2 with a model scale of 0.5
        /// gives a local scale of 0.25.
        /// </summary>
        public static GameObject Attach(Transform parent, ModelRef model, Vector3 localPosition, Quaternion localRotation, float extraScale = 1f, bool onGround = false)
        {
            if (!TryLoad(model.Name, out var mesh, out var slots)) return null;
            var scale = WorldToLocalScale(parent, model.Scale * extraScale);
            // This lifts the object so the mesh's lowest point sits at the requested height. For
            // example, bounds min.y of -0.3 at a local y scale of 0.25 raises the position by
            // 0.075.
            if (onGround) localPosition += Vector3.up * (-mesh.bounds.min.y * scale.y);
            // The fixed name lets RemoveOriginal recognise and keep this child, so Attach may run
            // before RemoveOriginal. The layer is copied from the parent.
            var root = new GameObject(ModelChildName) { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPosition;
            root.transform.localRotation = localRotation;
            root.transform.localScale = scale;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            root.AddComponent<MeshRenderer>().sharedMaterials = MaterialsFor(model, slots);
            return root;
        }

        /// <summary>
        /// The minimum fruit footprint is applied before loading, so small models are scaled up. If
        /// loading fails, the filter is left untouched. The local scale is chosen so the world
        /// scale equals model.Scale; without a parent, model.Scale is used directly.
        /// </summary>
        public static void Replace(MeshFilter filter, ModelRef model)
        {
            model = EnsurePickupFootprint(model, MinimumFruitFootprint);
            if (!TryLoad(model.Name, out var mesh, out var slots)) return;
            filter.sharedMesh = mesh;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (renderer) renderer.sharedMaterials = MaterialsFor(model, slots);
            filter.transform.localScale = filter.transform.parent
                ? WorldToLocalScale(filter.transform.parent, model.Scale)
                : Vector3.one * model.Scale;
        }

        /// <summary>
        /// Destroys every LODGroup and every renderer, with its MeshFilter, on the prefab and its
        /// children, including inactive ones. Objects named ModelChildName and particle renderers
        /// are kept. DestroyImmediate completes the removal before the method returns.
        /// </summary>
        public static void RemoveOriginal(GameObject prefab)
        {
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Eigenes Modell und Partikel bleiben erhalten.
                if (r.gameObject.name == ModelChildName || r is ParticleSystemRenderer) continue;
                // The filter is fetched before the renderer is destroyed, because the destroyed
                // renderer can no longer be used for the lookup.
                var filter = r.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(r);
                if (filter) UnityEngine.Object.DestroyImmediate(filter);
            }
        }

        /// <summary>
        /// Returns the scaled bounds size, or zero when the model is null or cannot be loaded.
        /// </summary>
        public static Vector3 Size(ModelRef model) =>
            model != null && TryLoad(model.Name, out var m, out _) ? m.bounds.size * model.Scale : Vector3.zero;

        /// <summary>
        /// A non-negative MinFootprint on the model overrides the argument, and a minimum of zero
        /// or less turns the check off. The footprint is the larger of bounds x and z, times the
        /// scale. For example, x 0.1, z 0.2, scale 1 and minimum 0.25 give a new scale of 1.25. A
        /// new ModelRef is returned instead of changing the input, and a zero footprint is returned
        /// unchanged to avoid dividing by zero.
        /// </summary>
        public static ModelRef EnsurePickupFootprint(ModelRef model, float minimumFootprint)
        {
            if (model == null) return null;
            if (model.MinFootprint >= 0f) minimumFootprint = model.MinFootprint;
            if (minimumFootprint <= 0f || !TryLoad(model.Name, out var mesh, out _)) return model;
            var footprint = Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z) * model.Scale;
            if (footprint <= 0f || footprint >= minimumFootprint) return model;
            return new ModelRef { Name = model.Name, Colors = model.Colors, Scale = model.Scale * minimumFootprint / footprint, MinFootprint = model.MinFootprint };
        }

        /// <summary>
        /// Acts only on models whose scaled footprint is under 0.4. Only the first collider kind
        /// found is changed, checked in the order box, sphere, capsule, and on the root before the
        /// children. Sizes are written in the collider's local units without dividing by any scale.
        /// For example, a footprint of 0.2 and a height of 0.1 give radius 0.36 and height 0.16.
        /// </summary>
        public static void ExpandPickupCollider(GameObject prefab, ModelRef model)
        {
            if (!prefab || model == null || !TryLoad(model.Name, out var mesh, out _)) return;
            var size = mesh.bounds.size * model.Scale;
            var footprint = Mathf.Max(size.x, size.z);
            if (footprint <= 0f || footprint >= 0.4f) return;

            var radius = Mathf.Clamp(footprint * 1.8f, 0.28f, 0.42f);
            var height = Mathf.Clamp(size.y * 1.6f, 0.08f, 0.22f);
            // Here the radius is used as the full x and z side length. The center is raised to at
            // least half the height, for example 0.08 for height 0.16, so the box does not extend
            // below its origin level.
            if (prefab.GetComponent<BoxCollider>() is BoxCollider box || (box = prefab.GetComponentInChildren<BoxCollider>(true)) != null)
            {
                var center = box.center;
                box.size = new Vector3(radius, height, radius);
                box.center = new Vector3(center.x, Mathf.Max(center.y, height * 0.5f), center.z);
                return;
            }
            if (prefab.GetComponent<SphereCollider>() is SphereCollider sphere || (sphere = prefab.GetComponentInChildren<SphereCollider>(true)) != null)
            {
                // Half of the larger of radius and height, clamped to 0.16 to 0.24; for example,
                // 0.36 gives 0.18. The center is then set to the radius, so the sphere's bottom
                // rests at local y zero.
                sphere.radius = Mathf.Clamp(Mathf.Max(radius, height) * 0.5f, 0.16f, 0.24f);
                sphere.center = new Vector3(sphere.center.x, sphere.radius, sphere.center.z);
                return;
            }
            if (prefab.GetComponent<CapsuleCollider>() is not CapsuleCollider capsule)
            {
                capsule = prefab.GetComponentInChildren<CapsuleCollider>(true);
            }
            if (capsule)
            {
                // Continuing the example, radius 0.36 gives a capsule radius of 0.18, and height
                // 0.16 gives a height of 0.192. The center is then placed so the capsule's base
                // sits at local y zero.
                capsule.radius = Mathf.Clamp(radius * 0.5f, 0.14f, 0.22f);
                capsule.height = Mathf.Clamp(height * 1.2f, 0.12f, 0.26f);
                capsule.center = new Vector3(capsule.center.x, capsule.height * 0.5f, capsule.center.z);
            }
        }

        /// <summary>Vergrößert den Pflanzen-Collider aufs Modell, falls er kleiner ist.</summary>
        public static void FitPlantCollider(GameObject prefab, ModelRef model)
        {
            // Only ever enlarges the collider. It uses the first collider of any kind found on the
            // prefab or its children, including inactive ones, and stops if there is none. Each
            // target dimension is at least MinimumPlantCollider, and the width is the larger of
            // the scaled x and z sizes.
            if (!prefab || model == null || !TryLoad(model.Name, out var mesh, out _)) return;
            var bounds = mesh.bounds;
            var size = bounds.size * model.Scale;
            var radius = Mathf.Max(MinimumPlantCollider, Mathf.Max(size.x, size.z));
            var height = Mathf.Max(MinimumPlantCollider, size.y);
            Collider col = prefab.GetComponentInChildren<Collider>(true);
            if (!col) return;
            // Der Collider kann unter einem skalierten Objekt sitzen: durch dessen
            // Weltmaßstab teilen, damit die Fußbreite stimmt.
            var s = col.transform.lossyScale;
            // The 0.001 floor avoids dividing by zero. The x scale stands in for both horizontal
            // axes, and z is not read.
            float sx = Mathf.Max(0.001f, Mathf.Abs(s.x)), sy = Mathf.Max(0.001f, Mathf.Abs(s.y));
            if (col is BoxCollider box)
            {
                // Vector3.Max grows each axis independently. For example, a target width of 0.5
                // under a lossy x scale of 2 needs only 0.25 locally. The center is recentred to
                // half the height even when the size does not change.
                box.size = Vector3.Max(box.size, new Vector3(radius / sx, height / sy, radius / sx));
                box.center = new Vector3(box.center.x, box.size.y * 0.5f, box.center.z);
            }
            else if (col is SphereCollider sphere)
            {
                // The sphere's target is half the larger of width and height, divided by the x
                // scale only.
                sphere.radius = Mathf.Max(sphere.radius, Mathf.Max(radius, height) * 0.5f / sx);
                sphere.center = new Vector3(sphere.center.x, sphere.radius, sphere.center.z);
            }
            else if (col is CapsuleCollider capsule)
            {
                capsule.radius = Mathf.Max(capsule.radius, radius * 0.5f / sx);
                // The height is kept at least as large as the diameter, so the new radius always
                // fits inside the capsule's length.
                capsule.height = Mathf.Max(capsule.height, height / sy, capsule.radius * 2f);
                capsule.center = new Vector3(capsule.center.x, capsule.height * 0.5f, capsule.center.z);
            }
        }

        /// <summary>
        /// Both center and size are scaled about the model origin. An unloadable model gives
        /// zero-sized bounds at the origin.
        /// </summary>
        public static Bounds Bounds(ModelRef model) => model != null && TryLoad(model.Name, out var m, out _)
            ? new Bounds(m.bounds.center * model.Scale, m.bounds.size * model.Scale)
            : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>
        /// This is the same scaled minimum y that Attach's onGround offset cancels. It is negative
        /// when the model extends below its origin.
        /// </summary>
        public static float Bottom(ModelRef model) =>
            model != null && TryLoad(model.Name, out var m, out _) ? m.bounds.min.y * model.Scale : 0f;

        /// <summary>Lädt ein Modell: das Mesh wird geteilt, die Slots sind die Materialnamen.</summary>
        public static bool TryGetMesh(string name, out Mesh mesh, out string[] slots) => TryLoad(name, out mesh, out slots);

        /// <summary>Backt das Modell für alle Platzierungen in ein einziges Mesh.
        /// Liefert (Mesh, Slot-Namen für die Materialien, Vertizes je Kopie). Null: nicht baubar.</summary>
        public static Mesh Bake(ModelRef model, IList<Matrix4x4> placements, string meshName, out string[] slots, out int verticesPerCopy)
        {
            // The source mesh must be readable on the CPU, because its vertex arrays are copied.
            // Otherwise the method returns null with an empty slot array. The returned mesh is not
            // cached, so the caller owns it.
            verticesPerCopy = 0;
            if (model == null || !TryLoad(model.Name, out var src, out slots) || !src.isReadable)
            {
                slots = Array.Empty<string>();
                return null;
            }
            var sv = src.vertices;
            var sn = src.normals;
            var suv = src.uv;
            // The triangle index arrays are read once per submesh and reused for every placement.
            var subs = Enumerable.Range(0, src.subMeshCount).Select(i => src.GetTriangles(i)).ToArray();
            var vertices = new List<Vector3>(sv.Length * placements.Count);
            var normals = new List<Vector3>(sv.Length * placements.Count);
            var uvs = new List<Vector2>(sv.Length * placements.Count);
            var tris = subs.Select(s => new List<int>(s.Length * placements.Count)).ToArray();
            foreach (var matrix in placements)
            {
                // Each copy's indices are shifted by the number of vertices already added. For
                // example, with 100 vertices per copy, index 5 of the third copy becomes 205.
                var baseIndex = vertices.Count;
                // Normals are transformed by the inverse-transpose so they stay perpendicular
                // under non-uniform scale, and are renormalised. Missing normals default to up,
                // and missing UVs default to zero.
                var normalMatrix = matrix.inverse.transpose;
                for (int i = 0; i < sv.Length; i++)
                {
                    vertices.Add(matrix.MultiplyPoint3x4(sv[i]));
                    normals.Add(i < sn.Length ? normalMatrix.MultiplyVector(sn[i]).normalized : Vector3.up);
                    uvs.Add(i < suv.Length ? suv[i] : Vector2.zero);
                }
                for (int s = 0; s < subs.Length; s++)
                    foreach (var t in subs[s]) tris[s].Add(t + baseIndex);
            }
            var mesh = new Mesh { name = meshName, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // 16-bit index buffers cannot address more vertices than this. For example, 700
            // vertices times 100 placements gives 70000, which needs 32-bit indices.
            if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = subs.Length;
            for (int i = 0; i < subs.Length; i++) mesh.SetTriangles(tris[i], i);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Copy k's vertices occupy the range starting at k times this value, because
            // placements are appended in order.
            verticesPerCopy = sv.Length;
            return mesh;
        }

        /// <summary>Materialien wie MaterialsFor, aber mit dem Wind-Shader der Vorlage.</summary>
        public static Material[] FruitMaterials(ModelRef model, string[] slots, Material windTemplate)
        {
            // Without a wind template this falls back to the plain per-color materials. Slots
            // without a color get magenta in both paths.
            if (!windTemplate) return MaterialsFor(model, slots);
            return slots.Select(slot => WindMaterial(windTemplate,
                model.Colors != null && model.Colors.TryGetValue(slot, out var c) ? c : Color.magenta)).ToArray();
        }

        /// <summary>
        /// The cache key combines the shader name, three float properties and the RGB hex,
        /// formatted with the invariant culture. Alpha is therefore ignored. Templates that share a
        /// shader and these three values also share one material, even if their other properties
        /// differ.
        /// </summary>
        public static Material WindMaterial(Material crownBark, Color color)
        {
            var html = ColorUtility.ToHtmlStringRGB(color);
            var height = FloatOf(crownBark, "_Height");
            var cacheKey = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}",
                crownBark.shader.name, height, FloatOf(crownBark, "_SwaySpeed"), FloatOf(crownBark, "_SwayDistance"), html);
            if (WindMaterials.TryGetValue(cacheKey, out var cached)) return cached;
            // The clone is brightened by 8% with alpha forced to 1, so a channel of 0.5 becomes
            // 0.54. Its main texture is replaced with the shared noise texture at unit tiling.
            var material = new Material(crownBark)
            {
                name = string.Format(CultureInfo.InvariantCulture, "km_fruitwind_{0}_h{1:0}", html, height),
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", PixelNoise());
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
            }
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", new Color(color.r * 1.08f, color.g * 1.08f, color.b * 1.08f, 1f));
            // Die Kronenrinde bringt Borkennormalen, Moos- und Leuchttextur mit — die Frucht
            // bekommt nur die Grundfarbe und den Pixelkörner-Ton:
            foreach (var textureProperty in new[] { "_BumpMap", "_MossTex", "_EmissiveTex" })
                if (material.HasProperty(textureProperty)) material.SetTexture(textureProperty, null);
            // The emission color is set to black so the fruit does not glow.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            // Each value is written only if the shader has that property, so one list serves
            // different shaders.
            foreach (var (property, value) in new (string name, float value)[]
            {
                ("_BumpScale", 0f), ("_MossBlend", 0f), ("_MossAlpha", 0f), ("_RippleDistance", 0f),
                ("_PushDistance", 0f), ("_SphereNormals", 0f), ("_CamCull", 0f), ("_TwoSidedNormals", 0f),
                ("_Cull", 2f), ("_Cutoff", 0f), ("_AddSnow", 0f),
                ("_SnowSparkleLum", 0f), ("_Metallic", 0f), ("_Glossiness", 0.04f), ("_UV2Height", 1f)
            })
                if (material.HasProperty(property)) material.SetFloat(property, value);
            WindMaterials[cacheKey] = material;
            return material;
        }

        /// <summary>
        /// A missing property reads as 0, which is what the cache key then contains.
        /// </summary>
        private static float FloatOf(Material material, string property) => material.HasProperty(property) ? material.GetFloat(property) : 0f;

        /// <summary>
        /// Each axis is divided by the parent's lossy scale. A negative parent scale yields a
        /// negative local scale, so the world scale stays positive: lossy -2 with world scale 0.5
        /// gives -0.25.
        /// </summary>
        private static Vector3 WorldToLocalScale(Transform parent, float worldScale)
        {
            var lossy = parent.lossyScale;
            return new Vector3(worldScale / Safe(lossy.x), worldScale / Safe(lossy.y), worldScale / Safe(lossy.z));
        }

        /// <summary>
        /// A near-zero parent scale would blow up the division, so it is treated as 1.
        /// </summary>
        private static float Safe(float value) => Mathf.Abs(value) < 0.0001f ? 1f : value;

        /// <summary>
        /// Materials come out in slot order, which matches the submesh order produced by Parse.
        /// </summary>
        private static Material[] MaterialsFor(ModelRef model, string[] slots) =>
            slots.Select(slot => MaterialFor(model.Colors != null && model.Colors.TryGetValue(slot, out var c) ? c : Color.magenta)).ToArray();

        /// <summary>
        /// On first use, the template is taken from the first MeshRenderer of a prefab fetched by
        /// name from PrefabManager. Multiplying a Color by 1.08 also scales its alpha, unlike
        /// WindMaterial, which sets alpha to 1.
        /// </summary>
        internal static Material MaterialFor(Color color)
        {
            if (Materials.TryGetValue(color, out var cached)) return cached;
            if (!template)
                template = PrefabManager.Instance.GetPrefab("Raspberry").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            var material = new Material(template)
            {
                name = "km_" + ColorUtility.ToHtmlStringRGB(color),
                color = color * 1.08f,
                mainTexture = PixelNoise(),
                mainTextureScale = Vector2.one,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.15f);
            Materials[color] = material;
            return material;
        }

        /// <summary>
        /// One texture instance is shared by every generated material.
        /// </summary>
        private static Texture2D pixelNoise;

        /// <summary>
        /// The fixed seed gives the same pattern on every run. Grey values fall between 0.88 and
        /// 1.0, and about one pixel in twenty is darkened again by 0.88. Point filtering keeps the
        /// texels crisp, and Apply(false, true) uploads the texture without mipmaps and drops its
        /// CPU copy.
        /// </summary>
        private static Texture2D PixelNoise()
        {
            if (pixelNoise) return pixelNoise;
            var rng = new System.Random(4242);
            var pixels = new Color[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
            {
                var v = 0.88f + (float)rng.NextDouble() * 0.12f;
                if (rng.NextDouble() < 0.05) v *= 0.88f;
                pixels[i] = new Color(v, v, v, 1f);
            }
            pixelNoise = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "km_pixelnoise", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.DontUnloadUnusedAsset };
            pixelNoise.SetPixels(pixels);
            pixelNoise.Apply(false, true);
            return pixelNoise;
        }

        /// <summary>
        /// The resource name is the model name inside a fixed namespace prefix with an .obj suffix.
        /// A missing resource logs an error and returns false with null outputs. Parse errors from
        /// malformed numbers propagate to the caller as exceptions.
        /// </summary>
        private static bool TryLoad(string name, out Mesh mesh, out string[] slots)
        {
            if (Cache.TryGetValue(name, out var cached)) { (mesh, slots) = (cached.mesh, cached.slots); return true; }
            mesh = null; slots = null;
            var resource = "Elvatec.Assets.Models." + name + ".obj";
            using (var stream = typeof(Models).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) { Logger.LogError($"Modell '{name}' fehlt ({resource})"); return false; }
                using (var reader = new StreamReader(stream)) mesh = Parse(reader.ReadToEnd(), name, out slots);
            }
            Cache[name] = (mesh, slots);
            return true;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same on every system locale; malformed text
        /// throws.
        /// </summary>
        internal static float ParseFloat(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only v, vt, vn, usemtl and f lines are used, and all others are skipped. Each distinct
        /// corner token such as "3/2/1" becomes one vertex, so a position shared with different UVs
        /// or normals is duplicated. Polygons are fan-triangulated.
        /// </summary>
        private static Mesh Parse(string text, string name, out string[] slots)
        {
            var positions = new List<Vector3>(); var uvs = new List<Vector2>(); var normals = new List<Vector3>();
            var vertices = new List<Vector3>(); var vertexUvs = new List<Vector2>(); var vertexNormals = new List<Vector3>();
            var lookup = new Dictionary<string, int>();
            var slotNames = new List<string>(); var faces = new List<List<int>>();
            List<int> current = null;
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the gaps between repeated spaces.
                var p = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    // OBJ is right-handed and Unity left-handed, so X is negated here and for
                    // normals (vn). The mirror flips triangle winding, which the reversed corner
                    // order of the faces (f) undoes.
                    case "v": positions.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3]))); break;
                    // UVs are taken as they are, with no flip of V.
                    case "vt": uvs.Add(new Vector2(ParseFloat(p[1]), ParseFloat(p[2]))); break;
                    case "vn": normals.Add(new Vector3(-ParseFloat(p[1]), ParseFloat(p[2]), ParseFloat(p[3]))); break;
                    case "usemtl":
                        // A repeated material name reuses its existing submesh, so all faces of
                        // one material end up together and the slot index equals the submesh
                        // index.
                        int i = slotNames.IndexOf(p[1]);
                        if (i < 0) { slotNames.Add(p[1]); faces.Add(new List<int>()); i = slotNames.Count - 1; }
                        current = faces[i];
                        break;
                    case "f":
                        // Faces that come before any usemtl go into a slot named "default", which
                        // a later "usemtl default" also reuses.
                        if (current == null) { slotNames.Add("default"); faces.Add(current = new List<int>()); }
                        var corners = p.Skip(1).Select(Vertex).ToArray();
                        // For a quad a b c d, this fan gives the triangles (a, c, b) and (a, d,
                        // c).
                        for (int corner = 1; corner + 1 < corners.Length; corner++) { current.Add(corners[0]); current.Add(corners[corner + 1]); current.Add(corners[corner]); }
                        break;
                }
            }
            var mesh = new Mesh { name = "km_" + name };
            if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, vertexUvs);
            mesh.SetNormals(vertexNormals);
            mesh.subMeshCount = faces.Count;
            for (int s = 0; s < faces.Count; s++) mesh.SetTriangles(faces[s], s);
            // Normals are recalculated only when the file has no vn lines at all. Corners without
            // a normal index otherwise keep Vector3.up.
            if (normals.Count == 0) mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            slots = slotNames.ToArray();
            return mesh;

            // OBJ indices start at 1, hence the minus one. In "v//vn" the empty middle part gives
            // a zero UV.
            int Vertex(string token)
            {
                if (lookup.TryGetValue(token, out var index)) return index;
                var indexes = token.Split('/');
                vertices.Add(positions[int.Parse(indexes[0], CultureInfo.InvariantCulture) - 1]);
                vertexUvs.Add(indexes.Length > 1 && indexes[1].Length > 0 ? uvs[int.Parse(indexes[1], CultureInfo.InvariantCulture) - 1] : Vector2.zero);
                vertexNormals.Add(indexes.Length > 2 && indexes[2].Length > 0 ? normals[int.Parse(indexes[2], CultureInfo.InvariantCulture) - 1] : Vector3.up);
                lookup[token] = vertices.Count - 1;
                return vertices.Count - 1;
            }
        }
    }
}
