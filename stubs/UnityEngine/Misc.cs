// Stand-in for the Unity engine's remaining modules (Rendering, Resources, Profiling, UI, TextMeshPro): plain types
// that keep what was set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => PlayerLoop.AllObjects(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => PlayerLoop.AllObjects(type, true).ToArray();
        /// <summary>
        /// Always returns null in this stub, whatever the path, unlike Unity, which loads the asset
        /// stored at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static void UnloadAsset(Object o) { }
    }

    /// <summary>An asset bundle: bundles can't be read here, so a loaded bundle holds no assets.</summary>
    public sealed partial class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0) return null;
            var b = new AssetBundle(); s_loaded.Add(b); return b;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();
        public bool Contains(string name) => false;
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public void Unload(bool unloadAllLoadedObjects) { s_loaded.Remove(this); }
    }

    public static partial class QualitySettings
    {
        /// <summary>
        /// Fixed at 3 in this stub, unlike Unity, which returns the index of the quality level
        /// currently in use.
        /// </summary>
        public static int GetQualityLevel() => 3;
    }

    /// <summary>Immediate-mode drawing: nothing is drawn.</summary>
    public static partial class GL
    {
        public const int TRIANGLES = 4;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public sealed partial class FrameTiming { public double cpuFrameTime; public double gpuFrameTime; public double cpuMainThreadFrameTime; }
    public static partial class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        /// <summary>
        /// Always reports 0 timings and leaves the array untouched in this stub, unlike Unity,
        /// which fills it with captured frame timings and returns how many it wrote.
        /// </summary>
        public static uint GetLatestTimings(uint count, FrameTiming[] timings) => 0;
        public static bool IsFeatureEnabled() => false;
    }

    public static partial class Graphics
    {
        /// <summary>
        /// Copies the texture with no shader pass, and a null target does nothing in this stub,
        /// unlike Unity, where a null target means drawing to the screen.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst) => dst?.CopyFrom(src);
        public static void Blit(Texture src, RenderTexture dst, Material mat) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, Material m) { }
        public static void CopyTexture(Texture src, Texture dst) { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { Canvas c = this; foreach (var p in GetComponentsInParent<Canvas>()) c = p; return c; } }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public static void ForceUpdateCanvases() { }
    }
    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
    public sealed partial class CanvasRenderer : Component
    {
        public Color GetColor() => m_color; public void SetColor(Color c) => m_color = c; private Color m_color = Color.white;
        public float GetAlpha() => m_color.a; public void SetAlpha(float a) => m_color.a = a;
        public bool cullTransparentMesh { get; set; }
        public void Clear() { }
    }

    public sealed partial class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z); set => anchoredPosition = value; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        /// <summary>
        /// Writes the size straight into sizeDelta in this stub, unlike Unity, which subtracts the
        /// anchor span; the two agree only when both anchors on that axis coincide.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { Vector2 s = sizeDelta; s[(int)axis] = size; sizeDelta = s; }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) { }
        public void GetWorldCorners(Vector3[] corners) { Rect r = rect; corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax)); corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin)); }
        public void GetLocalCorners(Vector3[] corners) { Rect r = rect; corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax); corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin); }
        public void ForceUpdateRectTransforms() { }
    }
    public static partial class RectTransformUtility
    {
        /// <summary>
        /// Ignores the camera and always returns true in this stub, unlike Unity, which returns
        /// false when the screen ray does not hit the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 local) { Vector3 l = rect.InverseTransformPoint(screenPoint); local = new Vector2(l.x, l.y); return true; }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => cam != null ? (Vector2)cam.WorldToScreenPoint(world) : (Vector2)world;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool enabled { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object target) { }
        public static void EndSample() { }
        /// <summary>
        /// Reports managed heap size from the garbage collector in this stub, unlike Unity, which
        /// reports native memory allocated by the engine.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}

namespace JetBrains.Annotations
{
    [AttributeUsage(AttributeTargets.All)] public sealed class NotNullAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class CanBeNullAttribute : Attribute { }
}
