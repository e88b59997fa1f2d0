// Stand-in for the Unity engine's graphics, physics and animation types: nothing is rendered or simulated;
// each keeps what was set. Texture2D keeps real pixels; Physics casts against the colliders' bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
        public Vector2 texelSize => new Vector2(width > 0 ? 1f / width : 0f, height > 0 ? 1f / height : 0f);
    }

    public sealed partial class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        /// <summary>
        /// Fixed at 1 even when a mip chain is asked for; Unity counts the mip levels.
        /// </summary>
        public int mipmapCount => 1;
        /// <summary>
        /// Each access builds a new texture here; Unity returns one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.black, 16).ToArray()); return t; } }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Reinitialize(width, height); this.format = format; PlayerLoop.RegisterAsset(this); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear) : this(width, height, format, true) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; m_pixels = new Color[Math.Max(0, w * h)]; return true; }
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip) { format = f; return Reinitialize(w, h); }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        /// <summary>
        /// Always clamps out-of-range coordinates; Unity clamps or repeats them according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { if (width == 0 || height == 0) return Color.clear; x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return m_pixels[y * width + x]; }
        /// <summary>
        /// Nearest pixel with clamping and no filtering, unlike Unity's bilinear sample.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int w, int h) { var r = new Color[w * h]; for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j); return r; }
        public Color32[] GetPixels32() => m_pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public void SetPixels(int x, int y, int w, int h, Color[] colors) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_pixels.Length); i++) m_pixels[i] = colors[i]; }
        /// <summary>Copies from RenderTexture.active (which keeps what was blitted into it).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt != null ? rt.GetPixel((int)source.x + x, (int)source.y + y) : Color.clear);
        }
        /// <summary>
        /// Leaves format unchanged; Unity switches the texture to a DXT format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Always four RGBA bytes per pixel whatever format says; Unity gives the data in the
        /// texture's own format.
        /// </summary>
        public byte[] GetRawTextureData() => m_pixels.SelectMany(c => { Color32 k = c; return new[] { k.r, k.g, k.b, k.a }; }).ToArray();
        public void LoadRawTextureData(byte[] data) { for (int i = 0; i + 3 < data.Length && i / 4 < m_pixels.Length; i += 4) m_pixels[i / 4] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]); }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RGB565 = 4 }
    public partial struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) { this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; }
    }

    public sealed partial class RenderTexture : Texture
    {
        private Color[] m_pixels;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; descriptor = new RenderTextureDescriptor(width, height, format, depth); m_pixels = new Color[Math.Max(0, width * height)]; }
        public RenderTextureDescriptor descriptor { get; private set; }
        internal Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : Color.clear;
        /// <summary>Graphics.Blit: a nearest-pixel copy of a Texture2D source; nothing else is drawn.</summary>
        internal void CopyFrom(Texture src)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    m_pixels[y * width + x] = src is Texture2D t ? t.GetPixel(x * t.width / Math.Max(1, width), y * t.height / Math.Max(1, height)) : src is RenderTexture r ? r.GetPixel(x * r.width / Math.Max(1, width), y * r.height / Math.Max(1, height)) : Color.clear;
        }
        /// <summary>
        /// Every call makes a new texture and ReleaseTemporary does nothing; Unity pools and reuses
        /// temporary textures.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat format) => new RenderTexture(w, h, d, format);
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat);
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int w, int h) => new RenderTexture(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int d) => new RenderTexture(w, h, d);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred on the origin whatever the pivot; in Unity the pivot shifts the bounds.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            var s = new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
            PlayerLoop.RegisterAsset(s); return s;
        }
    }

    public sealed partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public Material material { get; set; }
        public bool dynamic => true;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { var f = new Font(fontname) { fontSize = size }; PlayerLoop.RegisterAsset(f); return f; }
        /// <summary>
        /// Always empty; Unity lists the fonts installed on the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
    }

    public partial struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool updateBounds;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
        public UI.HorizontalWrapMode horizontalOverflow;
        public UI.VerticalWrapMode verticalOverflow;
    }
    /// <summary>Measures text plainly, as the other stand-in text does: 0.55 of the font size a character, 1.2 a line.</summary>
    public sealed partial class TextGenerator
    {
        private static string[] Lines(string s) => GUIStyle.Plain(s).Split('\n');
        public float GetPreferredWidth(string str, TextGenerationSettings settings) { float w = 0f; foreach (string l in Lines(str)) w = Mathf.Max(w, l.Length * settings.fontSize * 0.55f); return w * settings.scaleFactor; }
        public float GetPreferredHeight(string str, TextGenerationSettings settings) => Lines(str).Length * settings.fontSize * 1.2f * settings.lineSpacing * settings.scaleFactor;
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        /// <summary>
        /// Never null, even for a name no shader has; Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) { var s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1; return id; }
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
        public static void SetGlobalFloat(string n, float v) { }
        public static void SetGlobalFloat(int n, float v) { }
        public static void SetGlobalColor(string n, Color v) { }
        public static void SetGlobalVector(string n, Vector4 v) { }
        public static void SetGlobalTexture(string n, Texture v) { }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; PlayerLoop.RegisterAsset(this); }
        public Material(Material source) { shader = source.shader; foreach (var p in source.m_props) m_props[p.Key] = p.Value; foreach (var k in source.m_keywords) m_keywords.Add(k); color = source.color; mainTexture = source.mainTexture; renderQueue = source.renderQueue; name = source.name; PlayerLoop.RegisterAsset(this); }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); foreach (var k in value) m_keywords.Add(k); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Properties set by ID sit under these keys, apart from those set by name, so
        /// SetFloat("_X", v) is not seen by GetFloat(Shader.PropertyToID("_X")); in Unity both
        /// reach one property.
        /// </summary>
        private static string Key(int id) => "#" + id;
        /// <summary>
        /// Answers from what was set, plus _Color and _MainTex, not from the shader as Unity does;
        /// the ID overload does not know those two.
        /// </summary>
        public bool HasProperty(string n) => m_props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public bool HasProperty(int id) => m_props.ContainsKey(Key(id));
        public void SetFloat(string n, float v) => m_props[n] = v;
        public void SetFloat(int id, float v) => m_props[Key(id)] = v;
        public float GetFloat(string n) => m_props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Key(id));
        public void SetInt(string n, int v) => m_props[n] = (float)v;
        public void SetInt(int id, int v) => m_props[Key(id)] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public void SetColor(string n, Color v) { m_props[n] = v; if (n == "_Color") color = v; }
        /// <summary>
        /// Unlike the name overload, this never updates color, even for the ID of _Color, while in
        /// Unity both overloads set the same property.
        /// </summary>
        public void SetColor(int id, Color v) => m_props[Key(id)] = v;
        public Color GetColor(string n) => n == "_Color" ? color : m_props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int id) => m_props.TryGetValue(Key(id), out var v) && v is Color c ? c : Color.clear;
        public void SetVector(string n, Vector4 v) => m_props[n] = v;
        public void SetVector(int id, Vector4 v) => m_props[Key(id)] = v;
        public Vector4 GetVector(string n) => m_props.TryGetValue(n, out var v) && v is Vector4 c ? c : Vector4.zero;
        public void SetTexture(string n, Texture t) { m_props[n] = t; if (n == "_MainTex") mainTexture = t; }
        public void SetTexture(int id, Texture t) => m_props[Key(id)] = t;
        public Texture GetTexture(string n) => n == "_MainTex" ? mainTexture : m_props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => m_props.TryGetValue(Key(id), out var v) ? v as Texture : null;
        /// <summary>
        /// Ignored, so mainTextureOffset and mainTextureScale stay as they were; in Unity these
        /// calls on _MainTex change them.
        /// </summary>
        public void SetTextureOffset(string n, Vector2 v) { }
        public void SetTextureScale(string n, Vector2 v) { }
        public void SetFloatArray(string n, float[] v) => m_props[n] = v;
        public void SetVectorArray(string n, Vector4[] v) => m_props[n] = v;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { }
        public void SetBuffer(string n, ComputeBuffer buffer) => m_props[n] = buffer;
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m.m_props) m_props[p.Key] = p.Value; color = m.color; }
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public void SetFloat(string n, float v) => m_props[n] = v;
        public void SetFloat(int id, float v) => m_props["#" + id] = v;
        public void SetColor(string n, Color v) => m_props[n] = v;
        public void SetColor(int id, Color v) => m_props["#" + id] = v;
        public void SetVector(string n, Vector4 v) => m_props[n] = v;
        public void SetVector(int id, Vector4 v) => m_props["#" + id] = v;
        public void SetTexture(string n, Texture v) => m_props[n] = v;
        public void SetTexture(int id, Texture v) => m_props["#" + id] = v;
        public float GetFloat(string n) => m_props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public Color GetColor(string n) => m_props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int id) => GetColor("#" + id);
        public bool HasColor(int id) => m_props.TryGetValue("#" + id, out var v) && v is Color;
        public void Clear() => m_props.Clear();
        public bool isEmpty => m_props.Count == 0;
    }

    public sealed partial class Mesh : Object
    {
        public Mesh() { PlayerLoop.RegisterAsset(this); }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        /// <summary>
        /// Leaves tangents, uv2, colors32 and bone data as they were; Unity's Clear drops all
        /// vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v, int start, int length) { var a = new Vector3[length]; Array.Copy(v, start, a, 0, length); vertices = a; }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertices); }
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); v.AddRange(channel == 0 ? uv : uv2); }
        public void GetColors(List<Color> v) { v.Clear(); v.AddRange(colors); }
        /// <summary>
        /// The submesh argument is ignored and every index is returned.
        /// </summary>
        public void GetTriangles(List<int> t, int submesh) { t.Clear(); t.AddRange(triangles); }
        public uint GetIndexCount(int submesh) => (uint)triangles.Length;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v, int start, int length) { var a = new Vector2[length]; Array.Copy(v, start, a, 0, length); if (channel == 0) uv = a; else uv2 = a; }
        public void SetColors(List<Color> v) => colors = v.ToArray();
        /// <summary>
        /// Bounds are not recomputed, unlike Unity, where this overload recalculates them.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int start, int length, int submesh, bool calculateBounds, int baseVertex) { var a = new int[length]; for (int i = 0; i < length; i++) a[i] = t[start + i] + baseVertex; triangles = a; if (calculateBounds) RecalculateBounds(); }
        public int[] GetTriangles(int submesh) => triangles;
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;
        /// <summary>
        /// Normals stay as they were; Unity computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds() { if (vertices.Length == 0) { bounds = new Bounds(); return; } var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b; }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void MarkDynamic() { }
        public void Optimize() { }
    }
    public partial struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16 }
    /// <summary>A GPU buffer: keeps a copy of the data set on it.</summary>
    public sealed partial class ComputeBuffer
    {
        private Array m_data;
        private readonly int m_count;
        /// <summary>
        /// Stride and type are ignored; the element type is taken from the first array passed to
        /// SetData.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type) { m_count = count; }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            m_data ??= Array.CreateInstance(data.GetType().GetElementType(), m_count);
            Array.Copy(data, managedBufferStartIndex, m_data, computeBufferStartIndex, count);
        }
        public void Release() { m_data = null; }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }


    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity makes this true only while some camera sees the renderer; here only enabled and
        /// active count.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Returns the shared material itself; Unity's material getter first gives the renderer its
        /// own copy.
        /// </summary>
        public Material material { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => m_materials; set => m_materials = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => m_materials; set => m_materials = value ?? new Material[0]; }
        /// <summary>
        /// A unit box at the position, not the mesh's bounds as in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Bounds localBounds { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; }
        public bool forceRenderingOff { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        /// <summary>
        /// These do nothing, so a block read back stays as passed in; Unity returns what
        /// SetPropertyBlock stored.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) { }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_materials); }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public void BakeMesh(Mesh mesh) { }
        public void BakeMesh(Mesh mesh, bool useScale) { }
        public float GetBlendShapeWeight(int i) => 0f;
        public void SetBlendShapeWeight(int i, float w) { }
    }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public partial class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; public bool flipX { get; set; } public bool flipY { get; set; } }
    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_points = new Vector3[0];
        public int positionCount { get => m_points.Length; set => Array.Resize(ref m_points, value); }
        public float startWidth { get; set; } public float endWidth { get; set; } public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } public Color endColor { get; set; }
        public bool useWorldSpace { get; set; } = true; public bool loop { get; set; }
        public AnimationCurve widthCurve { get; set; } public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; } public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; } public LineAlignment alignment { get; set; }
        public void SetPosition(int i, Vector3 p) => m_points[i] = p;
        public Vector3 GetPosition(int i) => m_points[i];
        public void SetPositions(Vector3[] p) { m_points = (Vector3[])p.Clone(); }
        public int GetPositions(Vector3[] p) { Array.Copy(m_points, p, Math.Min(p.Length, m_points.Length)); return m_points.Length; }
    }
    public partial class TrailRenderer : Renderer { public float time { get; set; } public float startWidth { get; set; } public float endWidth { get; set; } public float widthMultiplier { get; set; } = 1f; public bool emitting { get; set; } = true; public Color startColor { get; set; } public Color endColor { get; set; } public Gradient colorGradient { get; set; } public float minVertexDistance { get; set; } public AnimationCurve widthCurve { get; set; } public int numCapVertices { get; set; } public LineTextureMode textureMode { get; set; } public void Clear() { } public void AddPosition(Vector3 position) { } }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }
    public partial class LODGroup : Component { }
    public partial class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get => mesh; set => mesh = value; } }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowStrength { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public partial class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public static Camera current => main;
        /// <summary>
        /// Only main; Unity lists every enabled camera.
        /// </summary>
        public static Camera[] allCameras => main != null ? new[] { main } : new Camera[0];
        public float fieldOfView { get; set; } = 65f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        private float m_aspect = -1f;
        public float aspect { get => m_aspect > 0f ? m_aspect : pixelWidth / (float)Mathf.Max(1, pixelHeight); set => m_aspect = value; }
        public DepthTextureMode depthTextureMode { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect pixelRect => new Rect(0, 0, pixelWidth, pixelHeight);
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        /// <summary>A pinhole projection: x and y in pixels, z the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(l.z) < 1E-5f) return new Vector3(pixelWidth / 2f, pixelHeight / 2f, l.z);
            return new Vector3(pixelWidth / 2f + l.x / l.z * f, pixelHeight / 2f + l.y / l.z * f, l.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { Vector3 s = WorldToScreenPoint(p); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z));
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float f = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            return transform.position + transform.rotation * new Vector3((v.x - 0.5f) * 2f * f * aspect, (v.y - 0.5f) * 2f * f, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        public Ray ScreenPointToRay(Vector3 s) => new Ray(transform.position, ScreenToWorldPoint(new Vector3(s.x, s.y, 1f)) - transform.position);
        public Ray ViewportPointToRay(Vector3 v) => new Ray(transform.position, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - transform.position);
        public void Render() { }
    }

    public partial struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        /// <summary>
        /// Fixed names; Unity reads layer names from the project's settings.
        /// </summary>
        private static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "smoke", "viewblock", "", "", "", "pathblocker", "WaterVolume", "blocker" };
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}
