namespace Elvatec.Content;

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

/// Minimal OBJ loader + material helper (Unity cannot read OBJ at runtime): keep only the mesh, render with a
/// copy of a prefab's own material, swap the base color per slot. Meshes are built once and kept in memory.
internal static class Models
{
    /// Smallest XZ footprint (model-space units) a replaced mesh is lifted to, uniformly; offsets and rotations stay untouched.
    internal const float MinimumPickupFootprint = 0.6f;
    /// <summary>
    /// RemoveOriginal skips renderers on objects of this name, so every attached model must use it.
    /// </summary>
    public const string ModelChildName = "km_model";
    /// <summary>
    /// Keyed by model name; a mesh is parsed once and shared by every prefab using it, so callers
    /// must not modify it.
    /// </summary>
    static readonly Dictionary<string, (Mesh mesh, string[] slots)> Cache = new();
    /// <summary>
    /// Keyed by exact Color; two slots with the same color share one material instance.
    /// </summary>
    static readonly Dictionary<Color, Material> Materials = new();
    static readonly Dictionary<string, Material> WindMaterials = new();
    static Material template;
    /// One cached pixelated-noise texture for every replaced material: random grey pixels, point-filtered.
    static Texture2D pixelNoise;
    internal static float ParseFloat(string value) => float.Parse(value, CultureInfo.InvariantCulture);

    /// Child object instead of swapping the parent's mesh: LODs, particles, hit colliders and aim logic stay intact.
    public static GameObject Attach(Transform parent, ModelRef model, Vector3 localPosition,
        Quaternion localRotation, float extraScale = 1f, bool onGround = false)
    {
        if (!TryLoad(model.Name, out Mesh mesh, out string[] slots))
        {
            return null;
        }

        // Divides out the parent's lossy scale so the model ends up model.Scale * extraScale in
        // world units, whatever the prefab's scale.
        var scale = WorldToLocalScale(parent, model.Scale * extraScale);
        if (onGround)
        {
            // onGround lifts the child by its scaled lowest point so the mesh bottom sits at
            // localPosition's height.
            localPosition += Vector3.up * (-mesh.bounds.min.y * scale.y);
        }

        var child = new GameObject(Models.ModelChildName) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        child.transform.localRotation = localRotation;
        child.transform.localScale = scale;

        var filter = child.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = MaterialsFor(model, slots);
        return child;
    }

    public static void Replace(MeshFilter filter, ModelRef model)
    {
        // The footprint floor is applied before loading, so small pickup models stay large enough
        // to see and pick up.
        model = EnsurePickupFootprint(model, MinimumPickupFootprint);
        if (!TryLoad(model.Name, out Mesh mesh, out string[] slots))
        {
            return;
        }

        filter.sharedMesh = mesh;
        var renderer = filter.GetComponent<MeshRenderer>();
        if (renderer)
        {
            renderer.sharedMaterials = MaterialsFor(model, slots);
        }

        // Without a parent the scale is used directly, as no lossy scale must be divided out.
        filter.transform.localScale = filter.transform.parent
            ? WorldToLocalScale(filter.transform.parent, model.Scale)
            : Vector3.one * model.Scale;
    }

    public static void RemoveOriginal(GameObject prefab)
    {
        // LODGroups would switch the replaced object back in when the camera moves away.
        foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            Object.DestroyImmediate(lod);
        }

        // Particle renderers and the attached model are kept; every other renderer and its
        // MeshFilter is destroyed.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.gameObject.name == ModelChildName || renderer is ParticleSystemRenderer)
            {
                continue;
            }

            var filter = renderer.GetComponent<MeshFilter>();
            // The renderer goes before its filter; both are destroyed immediately because this
            // edits a prefab, not a live scene object.
            Object.DestroyImmediate(renderer);
            if (filter)
            {
                Object.DestroyImmediate(filter);
            }
        }
    }

    /// Size of a model after scaling, world axes – to stand it on the ground.
    public static Vector3 Size(ModelRef model)
    {
        return model == null || !TryLoad(model.Name, out Mesh mesh, out _) ? Vector3.zero : mesh.bounds.size * model.Scale;
    }

    /// Lifts a tiny model uniformly until its XZ footprint reaches the given minimum, so shape and arrangement are preserved.
    /// Models already past the floor pass through untouched; the input model is never mutated.
    public static ModelRef EnsurePickupFootprint(ModelRef model, float minimumFootprint)
    {
        if (model == null || minimumFootprint <= 0f || !TryLoad(model.Name, out Mesh mesh, out _))
        {
            return model;
        }

        // Footprint is the larger XZ extent. Example: extent 0.2 at scale 1.5 gives 0.3; a floor
        // of 0.6 makes the scale 1.5 * 0.6 / 0.3 = 3.
        var footprint = Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z) * model.Scale;
        // A zero footprint (flat or empty mesh) passes through, avoiding a division by zero.
        if (footprint <= 0f || footprint >= minimumFootprint)
        {
            return model;
        }

        return new ModelRef { Name = model.Name, Colors = model.Colors, Scale = model.Scale * minimumFootprint / footprint };
    }

    /// Bounds after scaling, in the model's own space – pivot is mesh zero.
    public static Bounds Bounds(ModelRef model)
    {
        return model == null || !TryLoad(model.Name, out Mesh mesh, out _)
            ? new Bounds(Vector3.zero, Vector3.zero)
            : new Bounds(mesh.bounds.center * model.Scale, mesh.bounds.size * model.Scale);
    }

    /// Lowest point after scaling, in the model's own space.
    public static float Bottom(ModelRef model)
    {
        return model == null || !TryLoad(model.Name, out Mesh mesh, out _) ? 0f : mesh.bounds.min.y * model.Scale;
    }

    public static bool TryGetMesh(string name, out Mesh mesh, out string[] slots)
    {
        return TryLoad(name, out mesh, out slots);
    }

    /// One mesh with the model copied at every placement, in the prefab's model space. material slots follow the
    /// OBJ order (subMeshCount = sections), so each slot keeps its own color. null if the model has no readable mesh.
    public static Mesh Bake(ModelRef model, IList<Matrix4x4> placements, string meshName,
        out string[] slots, out int verticesPerCopy)
    {
        verticesPerCopy = 0;
        // Mesh data can be read only from readable meshes; otherwise null with empty slots, and
        // verticesPerCopy stays 0.
        if (model == null || !TryLoad(model.Name, out Mesh source, out slots) || !source.isReadable)
        {
            slots = System.Array.Empty<string>();
            return null;
        }

        var vertices = source.vertices;
        var normals = source.normals;
        var uvs = source.uv;
        var sections = Enumerable.Range(0, source.subMeshCount).Select(source.GetTriangles).ToArray();

        var allVertices = new List<Vector3>(vertices.Length * placements.Count);
        var allNormals = new List<Vector3>(vertices.Length * placements.Count);
        var allUvs = new List<Vector2>(vertices.Length * placements.Count);
        var allTriangles = sections.Select(section => new List<int>(section.Length * placements.Count)).ToArray();

        foreach (var placement in placements)
        {
            // Each copy's indices are shifted by the vertices already added; the first copy has
            // offset 0, the second vertices.Length.
            var offset = allVertices.Count;
            // The inverse transpose keeps normals perpendicular under non-uniform placement
            // scales.
            var normalMatrix = placement.inverse.transpose;
            for (var i = 0; i < vertices.Length; i++)
            {
                allVertices.Add(placement.MultiplyPoint3x4(vertices[i]));
                // Missing normals or UVs are filled per vertex so all arrays keep the same length
                // as the vertex list.
                allNormals.Add(i < normals.Length ? normalMatrix.MultiplyVector(normals[i]).normalized : Vector3.up);
                allUvs.Add(i < uvs.Length ? uvs[i] : Vector2.zero);
            }

            for (var section = 0; section < sections.Length; section++)
            {
                foreach (var index in sections[section])
                {
                    allTriangles[section].Add(index + offset);
                }
            }
        }

        var combined = new Mesh { name = meshName, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Above 65000 vertices 16-bit indices overflow (max 65535), so the mesh switches to 32-bit
        // indices.
        if (allVertices.Count > 65000)
        {
            combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        combined.SetVertices(allVertices);
        combined.SetNormals(allNormals);
        combined.SetUVs(0, allUvs);
        combined.subMeshCount = sections.Length;
        for (var section = 0; section < sections.Length; section++)
        {
            combined.SetTriangles(allTriangles[section], section);
        }

        combined.RecalculateTangents();
        combined.RecalculateBounds();
        verticesPerCopy = vertices.Length;
        return combined;
    }

    /// Per-slot materials for an imported crown, with the foliage wind: fruit must hang and move with the tree.
    public static Material[] FruitMaterials(ModelRef model, string[] slots, Material windTemplate)
    {
        // Without a wind template it falls back to the plain slot materials; unknown slots get
        // magenta in both paths so missing colors stand out.
        return windTemplate == null ? MaterialsFor(model, slots) : slots.Select(slot =>
            WindMaterial(windTemplate, model.Colors != null && model.Colors.TryGetValue(slot, out Color color) ? color : Color.magenta)
        ).ToArray();
    }

    /// Copy of a wind-shader material with the fruit color baked in. The copy keeps the shader behavior – anchor height,
    /// sway, wind dynamics – but swaps the texture for the pixel noise and tints it with the color.
    /// Bump, moss, emission, snow and similar overlays are disabled.
    /// Cached per shader+height+sway+color.
    public static Material WindMaterial(Material crownBark, Color color)
    {
        string hex = ColorUtility.ToHtmlStringRGB(color);
        float height = FloatOf(crownBark, "_Height");
        // Invariant culture keeps the float parts of the key the same on every system locale.
        string key = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}",
            crownBark.shader.name, height, FloatOf(crownBark, "_SwaySpeed"), FloatOf(crownBark, "_SwayDistance"), hex);
        if (WindMaterials.TryGetValue(key, out Material cached))
        {
            return cached;
        }

        // Copy of the template so the shared crown material is never changed.
        var material = new Material(crownBark)
        {
            name = string.Format(CultureInfo.InvariantCulture, "km_fruitwind_{0}_h{1:0}", hex, height),
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        if (material.HasProperty("_MainTex"))
        {
            material.SetTexture("_MainTex", PixelNoise());
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", new Color(color.r * 1.08f, color.g * 1.08f, color.b * 1.08f, 1f));
        }

        foreach (string texture in new[] { "_BumpMap", "_MossTex", "_EmissiveTex" })
        {
            if (material.HasProperty(texture))
            {
                material.SetTexture(texture, null);
            }
        }
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.black);
        }

        // Each property is set only when the shader has it, so other wind shaders take the same
        // list without errors.
        foreach ((string name, float value) in new[]
        {
            ("_BumpScale", 0f), ("_MossBlend", 0f), ("_MossAlpha", 0f), ("_RippleDistance", 0f), ("_PushDistance", 0f),
            ("_SphereNormals", 0f), ("_CamCull", 0f), ("_TwoSidedNormals", 0f), ("_Cull", (float)UnityEngine.Rendering.CullMode.Back),
            ("_Cutoff", 0f), ("_AddSnow", 0f), ("_SnowSparkleLum", 0f), ("_Metallic", 0f), ("_Glossiness", 0.04f), ("_UV2Height", 1f),
        })
        {
            if (material.HasProperty(name))
            {
                material.SetFloat(name, value);
            }
        }

        WindMaterials[key] = material;
        return material;
    }
    static float FloatOf(Material material, string property)
    {
        return material.HasProperty(property) ? material.GetFloat(property) : 0f;
    }
    /// lossyScale of the parent turns a child's local scale into distorted world size; divide it out.
    static Vector3 WorldToLocalScale(Transform parent, float worldScale)
    {
        // Axes with near-zero scale are divided by 1 instead, avoiding infinite or NaN local
        // scales.
        var l = parent.lossyScale;
        return new Vector3(worldScale / Safe(l.x), worldScale / Safe(l.y), worldScale / Safe(l.z));
    }
    static float Safe(float value)
    {
        return Mathf.Abs(value) < 0.0001f ? 1f : value;
    }
    static Material[] MaterialsFor(ModelRef model, string[] slots)
    {
        return slots.Select(slot =>
            MaterialFor(model.Colors != null && model.Colors.TryGetValue(slot, out Color color) ? color : Color.magenta)
        ).ToArray();
    }

    /// Slot material: a copy of the template prefab's own material with the slot color.
    /// Smoothness lowered a touch.
    static Material MaterialFor(Color color)
    {
        if (Materials.TryGetValue(color, out Material cached))
        {
            return cached;
        }

        if (!template)
        {
            // The template is taken lazily on first use, since the Raspberry prefab exists only
            // once prefabs are loaded.
            template = PrefabManager.Instance.GetPrefab("Raspberry").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        }

        var material = new Material(template)
        {
            name = "km_" + ColorUtility.ToHtmlStringRGB(color),
            // Slot shades brightened ~8%.
            color = color * 1.08f,
            mainTexture = PixelNoise(),
            mainTextureScale = Vector2.one,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        if (material.HasProperty("_Glossiness"))
        {
            material.SetFloat("_Glossiness", 0.15f);
        }

        Materials[color] = material;
        return material;
    }

    static Texture2D PixelNoise()
    {
        if (pixelNoise)
        {
            return pixelNoise;
        }

        var random = new System.Random(4242); // fixed seed: the same texture on every run
        var pixels = new Color[32 * 32];
        for (var i = 0; i < pixels.Length; i++)
        {
            // Grey values in 0.88–1.0; about 5 % of pixels are darkened once more by 0.88, to
            // 0.77–0.88.
            var v = 0.88f + (float)random.NextDouble() * 0.12f;
            if (random.NextDouble() < 0.05)
            {
                v *= 0.88f;
            }

            pixels[i] = new Color(v, v, v, 1f);
        }

        pixelNoise = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "km_pixelnoise", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.DontUnloadUnusedAsset };
        pixelNoise.SetPixels(pixels);
        // The second argument makes the texture non-readable and frees its CPU copy; it is never
        // written again.
        pixelNoise.Apply(false, true);
        return pixelNoise;
    }

    static bool TryLoad(string name, out Mesh mesh, out string[] slots)
    {
        if (Cache.TryGetValue(name, out var hit))
        {
            (mesh, slots) = hit;
            return true;
        }

        mesh = null;
        slots = null;
        var resource = "Elvatec.Assets.Models." + name + ".obj";
        using Stream stream = typeof(Models).Assembly.GetManifestResourceStream(resource);
        if (stream == null)
        {
            Jotunn.Logger.LogError("Modell '" + name + "' fehlt (" + resource + ")");
            return false;
        }

        using var reader = new StreamReader(stream);
        mesh = Parse(reader.ReadToEnd(), name, out slots);
        // Only successes are cached; a missing resource is looked up and logged again on every
        // call.
        Cache[name] = (mesh, slots);
        return true;
    }

    /// Wavefront OBJ reader: positions (v), normals (vn), UVs (vt), faces with "v/vt/vn" corner triplets (fan-triangulated)
    /// and usemtl groups, whose order defines the submesh order. OBJ is right-handed and Unity left-handed, so X is
    /// mirrored and the face winding reversed.
    static Mesh Parse(string text, string name, out string[] slots)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var vertices = new List<Vector3>();
        var vertexUvs = new List<Vector2>();
        var vertexNormals = new List<Vector3>();
        var lookup = new Dictionary<string, int>();
        var usemtl = new List<string>();
        var triangles = new List<List<int>>();
        List<int> current = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // A null separator splits on any whitespace, so tabs and repeated spaces in OBJ lines
            // are accepted.
            var tokens = line.Split(null as char[], System.StringSplitOptions.RemoveEmptyEntries);
            switch (tokens[0])
            {
                case "v":
                    positions.Add(new Vector3(-ParseFloat(tokens[1]), ParseFloat(tokens[2]), ParseFloat(tokens[3])));
                    break;
                case "vt":
                    uvs.Add(new Vector2(ParseFloat(tokens[1]), ParseFloat(tokens[2])));
                    break;
                case "vn":
                    normals.Add(new Vector3(-ParseFloat(tokens[1]), ParseFloat(tokens[2]), ParseFloat(tokens[3])));
                    break;
                case "usemtl":
                    // A material that comes back later in the file reuses its first submesh, so
                    // slot order is first appearance.
                    var index = usemtl.IndexOf(tokens[1]);
                    if (index < 0)
                    {
                        usemtl.Add(tokens[1]);
                        triangles.Add(new List<int>());
                        index = usemtl.Count - 1;
                    }

                    current = triangles[index];
                    break;
                case "f":
                    // Faces before any usemtl go to a "default" slot, which needs a color under
                    // that name or renders magenta.
                    if (current == null)
                    {
                        usemtl.Add("default");
                        triangles.Add(current = new List<int>());
                    }

                    // Resolve each corner once (shared across faces of the same triplet) and fan-triangulate.
                    int Corner(string token)
                    {
                        if (lookup.TryGetValue(token, out int hit))
                        {
                            return hit;
                        }

                        var part = token.Split('/');
                        // OBJ indices are 1-based; negative relative indices are not handled and
                        // would throw.
                        vertices.Add(positions[int.Parse(part[0], CultureInfo.InvariantCulture) - 1]);
                        vertexUvs.Add(part.Length > 1 && part[1].Length > 0
                            ? uvs[int.Parse(part[1], CultureInfo.InvariantCulture) - 1]
                            : Vector2.zero);
                        vertexNormals.Add(part.Length > 2 && part[2].Length > 0
                            ? normals[int.Parse(part[2], CultureInfo.InvariantCulture) - 1]
                            : Vector3.up);
                        // The cache key is the whole "v/vt/vn" string, so the same position with a
                        // different normal or UV becomes a separate vertex, keeping hard edges.
                        lookup[token] = vertices.Count - 1;
                        return vertices.Count - 1;
                    }

                    var c = tokens.Skip(1).Select(Corner).ToArray();
                    // Fan triangulation: a polygon of n corners gives n-2 triangles, all sharing
                    // the first corner; it is correct only for convex faces.
                    for (var i = 1; i + 1 < c.Length; i++)
                    {
                        current.Add(c[0]);
                        current.Add(c[i + 1]); // winding reversed for Unity's left-handed space
                        current.Add(c[i]);
                    }

                    break;
            }
        }

        var mesh = new Mesh { name = "km_" + name };
        if (vertices.Count > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        mesh.SetVertices(vertices);
        mesh.SetUVs(0, vertexUvs);
        mesh.SetNormals(vertexNormals);
        mesh.subMeshCount = triangles.Count;
        for (var i = 0; i < triangles.Count; i++)
        {
            mesh.SetTriangles(triangles[i], i);
        }

        // Normals are recalculated only when the file has none, so authored normals stay.
        if (normals.Count == 0)
        {
            mesh.RecalculateNormals();
        }

        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        slots = usemtl.ToArray();
        return mesh;
    }
}
