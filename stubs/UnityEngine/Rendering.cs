// Stand-in for the Unity engine's rendering types (Mesh, Material, Shader, textures, Sprite, Graphics, renderers,
// Camera, Light, LODGroup, TextMesh, Gradient): only what the plug-in and the other stand-ins call. Nothing is drawn:
// textures are pixel arrays in memory that Get/SetPixels, Blit, ReadPixels and EncodeToPNG work on; a camera render
// gives a target cleared to its background colour; materials keep their properties in dictionaries.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24, RGBA32, ARGB32 }
    public enum RenderTextureFormat { Default, ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LightType { Point, Spot, Directional }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    // ------------------------------------------------------------------ shaders and materials

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new();
        /// <summary>The shader with that name (one instance per name).</summary>
        public static Shader Find(string name)
        {
            // Any non-null name gives a shader here, created on first use; Unity's Shader.Find
            // returns null for a name it has no shader for.
            if (name == null) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !s)
                s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// Fixed at 2000 for every shader, whereas in Unity the queue comes from the shader itself
        /// (transparent shaders, for example, use 3000).
        /// </summary>
        public int renderQueue => 2000;

        // The properties the shader declares: every property a material of this shader holds.
        private readonly List<(string name, ShaderPropertyType type)> m_properties = new();
        internal void Declare(string name, ShaderPropertyType type)
        {
            if (!m_properties.Any(p => p.name == name)) m_properties.Add((name, type));
        }
        internal bool Declares(string name) => m_properties.Any(p => p.name == name);
        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].type;
    }

    public class Material : Object
    {
        private Shader m_shader;
        internal readonly Dictionary<string, Color> m_colors = new();
        internal readonly Dictionary<string, float> m_floats = new();
        internal readonly Dictionary<string, Texture> m_textures = new();
        internal readonly Dictionary<string, Vector4> m_vectors = new();
        internal readonly HashSet<string> m_keywords = new();
        private int m_renderQueue = -1;

        public Material(Shader shader) { m_shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_renderQueue = source.m_renderQueue;
        }
        private void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.m_colors) m_colors[kv.Key] = kv.Value;
            foreach (var kv in mat.m_floats) m_floats[kv.Key] = kv.Value;
            foreach (var kv in mat.m_textures) m_textures[kv.Key] = kv.Value;
            foreach (var kv in mat.m_vectors) m_vectors[kv.Key] = kv.Value;
            m_keywords.UnionWith(mat.m_keywords);
            if (m_shader) foreach (var n in m_colors.Keys) m_shader.Declare(n, ShaderPropertyType.Color);
        }

        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                if (!value) return;
                foreach (var n in m_colors.Keys) value.Declare(n, ShaderPropertyType.Color);
                foreach (var n in m_floats.Keys) value.Declare(n, ShaderPropertyType.Float);
                foreach (var n in m_textures.Keys) value.Declare(n, ShaderPropertyType.Texture);
                foreach (var n in m_vectors.Keys) value.Declare(n, ShaderPropertyType.Vector);
            }
        }
        /// <summary>Shader tags: the stand-in's shaders declare none, so the default value.</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => defaultValue;
        private void Declare(string name, ShaderPropertyType type) { if (m_shader) m_shader.Declare(name, type); }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }

        public bool HasProperty(string name)
            => m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name) || m_vectors.ContainsKey(name)
               || (name.EndsWith("_ST") && m_textures.ContainsKey(name.Substring(0, name.Length - 3)))
               || (m_shader && m_shader.Declares(name));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void SetColor(string name, Color value) { m_colors[name] = value; Declare(name, ShaderPropertyType.Color); }
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) { m_floats[name] = value; Declare(name, ShaderPropertyType.Float); }
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) { m_textures[name] = value; Declare(name, ShaderPropertyType.Texture); }
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 value)
        {
            var st = TextureST(name);
            m_vectors[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }
        private Vector2 GetTextureScale(string name) { var st = TextureST(name); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = TextureST(name);
            m_vectors[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }
        private Vector2 GetTextureOffset(string name) { var st = TextureST(name); return new Vector2(st.z, st.w); }
        private Vector4 TextureST(string name) => m_vectors.TryGetValue(name + "_ST", out var st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    // ------------------------------------------------------------------ meshes

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private Vector3[] m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private Color[] m_colors = Array.Empty<Color>();
        private readonly List<Vector2>[] m_uvs = new List<Vector2>[8];
        private List<int[]> m_submeshes = new() { Array.Empty<int>() };
        private Bounds m_bounds;
        private bool m_readable = true;

        public Mesh() { }

        public bool isReadable => m_readable;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>());
                if (value >= 0 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); }
        }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Vector2[] uv { get => GetUVArray(0); set => m_uvs[0] = value?.ToList(); }
        private Vector2[] GetUVArray(int channel) => m_uvs[channel]?.ToArray() ?? Array.Empty<Vector2>();
        public int[] triangles
        {
            get => m_submeshes.SelectMany(s => s).ToArray();
            // Replaces all submeshes with one, as Unity does, but unlike Unity it leaves the
            // bounds as they were instead of recomputing them.
            set { m_submeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; }
        }

        public void Clear()
        {
            m_vertices = Array.Empty<Vector3>();
            m_normals = Array.Empty<Vector3>();
            m_tangents = Array.Empty<Vector4>();
            m_colors = Array.Empty<Color>();
            Array.Clear(m_uvs);
            m_submeshes = new List<int[]> { Array.Empty<int>() };
            m_bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetUVs(int channel, List<Vector2> uvs) => m_uvs[channel] = uvs?.ToList();
        public void SetUVs(int channel, Vector2[] uvs) => m_uvs[channel] = uvs?.ToList();
        public void GetUVs(int channel, List<Vector2> result) { result.Clear(); if (m_uvs[channel] != null) result.AddRange(m_uvs[channel]); }

        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public void GetTriangles(List<int> result, int submesh) { result.Clear(); result.AddRange(m_submeshes[submesh]); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // An index past the last submesh grows subMeshCount here; Unity instead reports the
            // submesh index as out of range.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var sub in m_submeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    var face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        public void RecalculateTangents()
        {
            // tangent along u of the first uv channel, orthogonalised against the normal
            var t = new Vector4[m_vertices.Length];
            var uvs = m_uvs[0];
            if (uvs == null || uvs.Count != m_vertices.Length || m_normals.Length != m_vertices.Length) { m_tangents = t; return; }
            var tan = new Vector3[m_vertices.Length];
            foreach (var sub in m_submeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                    float r = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(r) < 1e-12f) continue;
                    var dir = (e1 * d2.y - e2 * d1.y) / r;
                    tan[a] += dir; tan[b] += dir; tan[c] += dir;
                }
            for (int i = 0; i < t.Length; i++)
            {
                var nrm = m_normals[i];
                var v = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                // w is always 1 here; Unity sets it to -1 where the UV mapping is mirrored, so
                // mirrored faces get the opposite bitangent.
                t[i] = new Vector4(v.x, v.y, v.z, 1f);
            }
            m_tangents = t;
        }
    }

    // ------------------------------------------------------------------ textures

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;

        /// <summary>The texture's pixels (row 0 = bottom), for Blit; null when it has none.</summary>
        internal virtual Color[] PixelData() => null;

        internal Color Sample(float u, float v)
        {
            var px = PixelData();
            if (px == null || m_width == 0 || m_height == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            if (filterMode == FilterMode.Point) return px[Index(Mathf.RoundToInt(fx), m_width) + Index(Mathf.RoundToInt(fy), m_height) * m_width];
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color P(int x, int y) => px[Index(x, m_width) + Index(y, m_height) * m_width];
            return Color.LerpUnclamped(Color.LerpUnclamped(P(x0, y0), P(x0 + 1, y0), tx), Color.LerpUnclamped(P(x0, y0 + 1), P(x0 + 1, y0 + 1), tx), ty);
        }

        private int Index(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { i %= size; return i < 0 ? i + size : i; }
            return Math.Clamp(i, 0, size - 1);
        }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            format = textureFormat;
            m_pixels = new Color[m_width * m_height];
            if (!HasAlpha) for (int i = 0; i < m_pixels.Length; i++) m_pixels[i].a = 1f;
        }

        public TextureFormat format { get; private set; }
        public override bool isReadable => m_readable;
        private bool HasAlpha => format != TextureFormat.RGB24;

        internal override Color[] PixelData() => m_pixels;

        private void CheckReadable()
        {
            if (!m_readable) throw new UnityException($"Texture '{name}' is not readable (Apply made it so).");
        }

        private Color Store(Color c)
        {
            // 8 bits per channel
            if (!HasAlpha) c.a = 1f;
            return (Color32)c;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (m_width == 0 || m_height == 0) return Color.clear;
            // Always clamps out-of-range coordinates, whereas Unity clamps or repeats them
            // according to wrapMode.
            return m_pixels[Math.Clamp(x, 0, m_width - 1) + Math.Clamp(y, 0, m_height - 1) * m_width];
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[x + y * m_width] = Store(color);
        }

        public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_pixels, x + (y + j) * m_width, result, j * blockWidth, blockWidth);
            return result;
        }
        public Color32[] GetPixels32() { CheckReadable(); return m_pixels.Select(c => (Color32)c).ToArray(); }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_pixels[x + i + (y + j) * m_width] = Store(colors[i + j * blockWidth]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_width, m_height, colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            SetPixels(x, y, blockWidth, blockHeight, colors.Select(c => (Color)c).ToArray());
        }

        private void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_width || y + h > m_height)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x}, {y}, {w}, {h}) for a {m_width}x{m_height} texture");
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded: pixels set here are seen at once by
        /// Blit, while Unity's GPU copy only changes on Apply.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_readable = false;
        }

        /// <summary>Copies pixels of the active render texture (blank when none is active) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dx + dy * m_width] = Store(rt != null ? rt.Pixel(sx + i, sy + j) : Color.black);
                }
        }

        /// <summary>A PNG file of the pixels (8 bits per channel, RGBA or RGB).</summary>
        public byte[] EncodeToPNG()
        {
            CheckReadable();
            return Png.Encode(m_pixels, m_width, m_height, HasAlpha);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class RenderTexture : Texture
    {
        private Color[] m_pixels;
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
            this.format = format;
            m_pixels = new Color[Math.Max(0, width * height)];
        }
        /// <summary>
        /// readWrite is ignored; the pixels carry no colour-space setting.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        /// <summary>
        /// Create and Release do nothing here: the pixel array exists from construction, while
        /// Unity allocates and frees GPU memory.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Always makes a new texture, while Unity hands out a pooled one when a matching one is
        /// free; ReleaseTemporary here destroys it rather than returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            if (active == temp) active = null;
            DestroyImmediate(temp);
        }

        internal override Color[] PixelData() => m_pixels;
        internal Color Pixel(int x, int y) => x < 0 || y < 0 || x >= m_width || y >= m_height ? Color.black : m_pixels[x + y * m_width];
        internal void Fill(Func<int, int, Color> f)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++) m_pixels[x + y * m_width] = f(x, y);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies <paramref name="source"/> into <paramref name="dest"/> (sampled to its size; null = the screen).</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// The material is ignored, so this is a plain copy; Unity draws the source through the
        /// material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here, whereas Unity then draws to the screen.
            if (dest == null || source == null) return;
            int w = dest.width, h = dest.height;
            dest.Fill((x, y) => source.Sample((x + 0.5f) / w * scale.x + offset.x, (y + 0.5f) / h * scale.y + offset.y));
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// A fixed size, where Unity uses the actual screen resolution; the file is also written at
        /// once here, while Unity writes it at the end of the frame.
        /// </summary>
        private const int ScreenWidth = 1920, ScreenHeight = 1080;
        /// <summary>Writes the screen as a PNG; nothing is drawn, so it is a blank (black) image of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var blank = new Color[ScreenWidth * ScreenHeight];
            for (int i = 0; i < blank.Length; i++) blank[i] = Color.black;
            File.WriteAllBytes(filename, Png.Encode(blank, ScreenWidth, ScreenHeight, false));
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }


    internal static class Png
    {
        private static readonly uint[] s_crc = MakeCrcTable();
        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
        internal static uint Crc(byte[] data, int start, int length, uint crc = 0xFFFFFFFFu)
        {
            for (int i = start; i < start + length; i++) crc = s_crc[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        internal static byte[] Encode(Color[] pixels, int width, int height, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            // PNG rows go top to bottom; the texture's row 0 is the bottom
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[x + y * width];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b);
                    if (alpha) raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)width);
            WriteBE(ihdr, 4, (uint)height);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            var all = new byte[4 + data.Length];
            Array.Copy(head, 4, all, 0, 4);
            Array.Copy(data, 0, all, 4, data.Length);
            var crc = new byte[4];
            WriteBE(crc, 0, Crc(all, 0, all.Length) ^ 0xFFFFFFFFu);
            s.Write(crc);
        }
    }

    // ------------------------------------------------------------------ renderers

    public class Renderer : Component
    {
        private Material[] m_materials = Array.Empty<Material>();
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        /// <summary>
        /// Always false, since nothing is drawn; in Unity it is true while any camera renders the
        /// renderer.
        /// </summary>
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }
        /// <summary>The renderer's own copies of its materials (made on first access, as the engine does).</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                    if (m_materials[i] && !m_owned.Contains(m_materials[i]))
                    {
                        var copy = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                        m_owned.Add(copy);
                        m_materials[i] = copy;
                    }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set => sharedMaterial = value;
        }
        [NoClone] private readonly HashSet<Material> m_owned = new();


        internal virtual Mesh RenderedMesh() => null;

        /// <summary>World-space box of the rendered mesh (from the transform).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = RenderedMesh();
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                return ToWorld(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own copy of its mesh (made on first access, as the engine does).</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh && !m_ownsMesh)
                {
                    sharedMesh = Instantiate(sharedMesh);
                    m_ownsMesh = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; m_ownsMesh = false; }
        }
        [NonSerialized] private bool m_ownsMesh;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderedMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        internal override Mesh RenderedMesh() => sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        /// <summary>
        /// Empty; no trail points exist in this stub, while Unity removes the trail's points.
        /// </summary>
        public void Clear() { }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }


    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.clear;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Draws nothing: the target is cleared to the background colour (solid colour) or left as it is.</summary>
        public void Render()
        {
            if (targetTexture && clearFlags == CameraClearFlags.SolidColor)
            {
                var bg = backgroundColor;
                targetTexture.Fill((x, y) => bg);
            }
        }
        /// <summary>Takes over the other camera's settings (and its placement).</summary>
        public void CopyFrom(Camera other)
        {
            if (!other) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            // Unity's CopyFrom also gives this camera the other camera's layer; here the layer is
            // left as it was.
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        public void SetLODs(LOD[] lods) => m_lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        /// <summary>
        /// Empty: size keeps whatever was set, while Unity recomputes size and reference point from
        /// the LOD renderers' bounds.
        /// </summary>
        public void RecalculateBounds() { }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        public GradientMode mode { get; set; }
        private GradientColorKey[] m_colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new(1f, 0f), new(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Texture }
}
