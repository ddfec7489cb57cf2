// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders, lights, textures and render
// settings. Mesh data is real (arrays, bounds, normals, Unity's checks); everything that only draws keeps its values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14, RHalf = 15, DefaultHDR = 9 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> named = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        Shader(string name) { this.name = name; }
        /// <summary>Returns the named shader (shaders are not compiled here, so every one is supported).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unlike Unity, which returns null for a shader that is not in the build, any non-null
            // name yields a shader, created once and reused until destroyed.
            if (!named.TryGetValue(name, out var s) || s.destroyed) named[name] = s = new Shader(name);
            return s;
        }
        public bool isSupported => true;
        /// <summary>
        /// Fixed at 2000 for every shader, while Unity returns the queue the shader source sets,
        /// such as 3000 for transparent shaders.
        /// </summary>
        public int renderQueue => 2000;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals[name] = values.ToArray();
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => globals[name] = values.ToArray();
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    /// <summary>A property bag: values set are kept and read back.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal static Material Default => new Material(Shader.Find("Standard"));
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }
        public Shader shader { get; set; }
        int m_RenderQueue = -1;
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for names already set or for _Color and _MainTex, while Unity asks the shader,
        /// so a property the shader declares but nobody has set reads as missing here.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetColor(string name, Color value) => properties[name] = (Vector4)value;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Vector4 c ? (Color)c : name == "_Color" ? Color.white : new Color(0, 0, 0, 0);
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>Shader tags come from shader sources, which are not compiled here: no tag is known.</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => defaultValue;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>8-bit texels (the formats the scripts use), bottom row first, as Unity's.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored and no mip levels are kept, while Unity allocates mips
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width; base.height = height; format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
            // A new Unity texture is not cleared: its memory holds the 0xCD pattern.
            Fill(new Color32(205, 205, 205, 205));
        }
        static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null || s_White.destroyed) { s_White = new Texture2D(4, 4) { name = "UnityWhite" }; s_White.Fill(Color.white); }
                return s_White;
            }
        }
        Color32 Texel(Color c) { Color32 t = c; if (format == TextureFormat.RGB24) t.a = 255; return t; }
        internal void Fill(Color c) { var t = Texel(c); for (int i = 0; i < pixels.Length; i++) pixels[i] = t; }
        internal void Resize(int w, int h, Color32[] data) { base.width = w; base.height = h; pixels = data; }
        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return Color.clear;
            // Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
            // by the texture's wrapMode, which is Repeat by default.
            x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = Texel(color); }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = GetPixel(x + i, y + j);
            return block;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Texel(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// Empty, because the pixels live only in the managed array; Unity uploads them to the GPU
        /// here, and when makeNoLongerReadable is true it frees the CPU copy, which this stub
        /// ignores.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Copies a block of the active render target (or of the screen) into the texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // The source is one flat colour here, so every copied texel gets that colour; Unity
            // copies the actual rendered pixels.
            var colour = RenderTexture.active != null ? RenderTexture.active.colour : Screen.colour;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++) SetPixel(destX + i, destY + j, colour);
        }
        public byte[] EncodeToPNG() => Png.Encode(width, height, pixels, format != TextureFormat.RGB24);
        public bool LoadImage(byte[] data)
        {
            // Only PNG is decoded, so JPG data, which Unity accepts, returns false and leaves the
            // texture unchanged.
            if (!Png.TryDecode(data, out int w, out int h, out var decoded)) return false;
            Resize(w, h, decoded); return true;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// A render texture holds one flat colour here, not a pixel buffer; Blit and ReadPixels
        /// read and write only this value.
        /// </summary>
        internal Color colour = Color.clear;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { base.width = width; base.height = height; this.depth = depth; this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Allocates nothing and always reports success.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        internal void Fill(Color c) => colour = c;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            // The material and pass are ignored and the destination gets one colour, the source
            // render texture's colour or the Texture2D's texel at (0, 0), while Unity runs the
            // shader over every pixel.
            var colour = source is RenderTexture rt ? rt.colour : source is Texture2D t && t.width > 0 ? t.GetPixel(0, 0) : Color.clear;
            if (dest != null) dest.Fill(colour); else Screen.Present(colour, new Rect(0, 0, Screen.width, Screen.height));
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        Vector2[] m_Uv = new Vector2[0];
        readonly List<KeyValuePair<MeshTopology, int[]>> subMeshes = new List<KeyValuePair<MeshTopology, int[]>> { new KeyValuePair<MeshTopology, int[]>(MeshTopology.Triangles, new int[0]) };
        IndexFormat m_IndexFormat = IndexFormat.UInt16;
        public Mesh() { }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new KeyValuePair<MeshTopology, int[]>(MeshTopology.Triangles, new int[0])); if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && m_Vertices.Length > 65535) { Debug.LogError("Mesh.indexFormat: cannot set 16-bit index format while the mesh has " + m_Vertices.Length + " vertices."); return; }
                m_IndexFormat = value;
            }
        }
        int HighestIndex => subMeshes.SelectMany(s => s.Value).DefaultIfEmpty(-1).Max();

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                value = value ?? new Vector3[0];
                if (m_IndexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh '" + name + "': abnormal mesh bounds - most likely it has some invalid vertices (+/-inifinity or NANs) due to errors exporting.\nMesh bounds min=(0.00, 0.00, 0.00), max=(0.00, 0.00, 0.00). Please make sure the mesh is correct.");
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                    return;
                }
                if (value.Length < m_Vertices.Length && HighestIndex >= value.Length)
                {
                    Debug.LogError("Mesh.vertices is too small. An index references a vertex outside the range of the supplied array.");
                    return;
                }
                m_Vertices = (Vector3[])value.Clone();
                if (m_Normals.Length != m_Vertices.Length) m_Normals = m_Normals.Length == 0 ? m_Normals : Resize(m_Normals, m_Vertices.Length);
                if (m_Colors.Length != m_Vertices.Length) m_Colors = m_Colors.Length == 0 ? m_Colors : Resize(m_Colors, m_Vertices.Length);
                if (m_Uv.Length != m_Vertices.Length) m_Uv = m_Uv.Length == 0 ? m_Uv : Resize(m_Uv, m_Vertices.Length);
                RecalculateBounds();
            }
        }
        static T[] Resize<T>(T[] a, int n) { var r = new T[n]; Array.Copy(a, r, Math.Min(a.Length, n)); return r; }
        bool SameLength(int length, string what)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set { value = value ?? new Vector3[0]; if (SameLength(value.Length, "normals")) m_Normals = (Vector3[])value.Clone(); } }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set { value = value ?? new Color[0]; if (SameLength(value.Length, "colors")) m_Colors = (Color[])value.Clone(); } }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set { value = value ?? new Color32[0]; if (SameLength(value.Length, "colors32")) m_Colors = value.Select(c => (Color)c).ToArray(); } }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set { value = value ?? new Vector2[0]; if (SameLength(value.Length, "uv")) m_Uv = (Vector2[])value.Clone(); } }

        public int[] triangles
        {
            get => subMeshes.Where(s => s.Key == MeshTopology.Triangles).SelectMany(s => s.Value).ToArray();
            set { subMeshCount = 1; SetIndices(value ?? new int[0], MeshTopology.Triangles, 0); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        /// <summary>
        /// Only channel 0 is kept; other channels are dropped without an error, while Unity stores
        /// them as the further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true) => SetIndices(inTriangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds = true) => SetIndices(inTriangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds);
        /// <summary>Indices must reference existing vertices and fill whole primitives; otherwise Unity refuses them with an error.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            int per = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (indices.Length % per != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of " + per + "."); return; }
            foreach (var i in indices)
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            subMeshes[submesh] = new KeyValuePair<MeshTopology, int[]>(topology, (int[])indices.Clone());
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        /// <summary>Each vertex gets the normalised sum of the (area-weighted) normals of the triangles using it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var s in subMeshes)
            {
                if (s.Key != MeshTopology.Triangles) continue;
                var t = s.Value;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var face = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// markNoLongerReadable is ignored and the data stays readable, while Unity frees the CPU
        /// copy when it is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0]; m_Uv = new Vector2[0];
            for (int i = 0; i < subMeshes.Count; i++) subMeshes[i] = new KeyValuePair<MeshTopology, int[]>(MeshTopology.Triangles, new int[0]);
            bounds = new Bounds();
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            if (type != PrimitiveType.Cube) { Debug.LogWarning("Primitive " + type + " is a unit cube in this stand-in."); }
            var verts = new List<Vector3>(); var tris = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in axes)
            {
                var u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up; var v = Vector3.Cross(n, u);
                int start = verts.Count;
                verts.Add((n - u - v) * 0.5f); verts.Add((n - u + v) * 0.5f); verts.Add((n + u + v) * 0.5f); verts.Add((n + u - v) * 0.5f);
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.vertices = verts.ToArray(); mesh.triangles = tris.ToArray(); mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, while Unity gives each filter its own copy on first
        /// access, so edits through this property here also change every other user of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh ?? (sharedMesh = new Mesh()); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] m_Materials = new Material[0];
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        public Material material
        {
            get { if (m_Materials.Length == 0 || m_Materials[0] == null) return null; if (!instanced) { m_Materials[0] = new Material(m_Materials[0]) { name = m_Materials[0].name + " (Instance)" }; instanced = true; } return m_Materials[0]; }
            set { sharedMaterial = value; instanced = false; }
        }
        bool instanced;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>World-space bounds of what the renderer draws.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        protected static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            var e = local.extents;
            for (int i = 0; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return result;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? Transformed(filter.sharedMesh.bounds, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount
        {
            get => positions.Length;
            set { if (value < 0) { Debug.LogError("LineRenderer.positionCount: value must be non-negative."); return; } var p = new Vector3[value]; Array.Copy(positions, p, Math.Min(value, positions.Length)); positions = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            positions[index] = position;
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= positions.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return positions[index];
        }
        public void SetPositions(Vector3[] newPositions) { Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length)); }
        public int GetPositions(Vector3[] output) { int n = Math.Min(output.Length, positions.Length); Array.Copy(positions, output, n); return n; }
        public override Bounds bounds
        {
            get
            {
                if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                var m = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(positions[0]), Vector3.zero);
                foreach (var p in positions) b.Encapsulate(m.MultiplyPoint3x4(p));
                b.Expand(Math.Max(startWidth, endWidth));
                return b;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = Color.white;
        public float characterSize { get; set; } = 1f;
    }

    public sealed class Font : Object
    {
        internal Font(string name) { this.name = name; material = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" } }; }
        public Material material { get; set; }
        /// <summary>
        /// Empty: no glyphs are rasterised into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        public bool HasCharacter(char c) => !char.IsControl(c);
    }

    public static class SystemInfo
    {
        /// <summary>Nothing is rendered by the stand-in: Unity reports Null when it runs without graphics.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes the last frame (the clear colour of the cameras that drew it) as a PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            // Written at once, while Unity captures at the end of the current frame, so there the
            // file appears later.
            System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture(superSize).EncodeToPNG());
        }
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var texture = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
            texture.Fill(Screen.colour);
            return texture;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }

    public struct RenderTargetIdentifier
    {
        internal BuiltinRenderTextureType type; internal Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(Texture texture) { type = BuiltinRenderTextureType.None; this.texture = texture; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);
    }

    /// <summary>Records the commands it is given; they draw nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<string> commands = new List<string>();
        public string name { get; set; } = "";
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + name);
        public void Clear() => commands.Clear();
        public void Dispose() => commands.Clear();
    }
}
