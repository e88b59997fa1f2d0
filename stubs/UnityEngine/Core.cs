// Stand-in for the Unity engine's core services (UnityEngine.CoreModule): Time, Debug, Random, Application, scenes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        private static float s_time, s_unscaled, s_fixedTime, s_savedDelta;
        private static bool s_inFixed;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Plain deltaTime here; Unity returns a smoothed average of recent frame times.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static double timeAsDouble => time;
        public static float fixedTime => s_fixedTime;
        public static double fixedTimeAsDouble => s_fixedTime;
        public static float unscaledTime => s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        /// <summary>
        /// Never reset by SceneManager.LoadScene in this stub, unlike Unity, where it restarts at
        /// zero on each level load.
        /// </summary>
        public static float timeSinceLevelLoad => s_time;
        public static bool inFixedTimeStep => s_inFixed;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static int renderedFrameCount => frameCount;
        /// <summary>
        /// dt is taken as given; Unity caps deltaTime at maximumDeltaTime, which this stub stores
        /// but never applies.
        /// </summary>
        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; s_unscaled += dt;
            deltaTime = dt * timeScale; s_time += deltaTime;
        }
        internal static void BeginFixed() { s_inFixed = true; s_fixedTime += fixedDeltaTime; s_savedDelta = deltaTime; deltaTime = fixedDeltaTime; }
        internal static void EndFixed() { s_inFixed = false; deltaTime = s_savedDelta; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>Where the log goes; the host prints it.</summary>
        public static event Action<LogType, string> Logged;
        public static bool isDebugBuild => false;
        private static void Write(LogType t, object m) { string s = m?.ToString() ?? "Null"; if (Logged != null) Logged(t, s); else Console.WriteLine("[" + t + "] " + s); }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t) { }
    }

    public static partial class Random
    {
        private static System.Random s_rng = new System.Random(12345);
        public partial struct State { internal int seed; internal int calls; }
        private static int s_seed = 12345, s_calls;
        public static State state { get => new State { seed = s_seed, calls = s_calls }; set { s_seed = value.seed; s_rng = new System.Random(s_seed); s_calls = 0; for (int i = 0; i < value.calls; i++) Next(); } }
        /// <summary>
        /// Draws come from System.Random, so a seed gives other numbers than in Unity; state is
        /// kept as seed plus call count and restored by replaying that many draws.
        /// </summary>
        public static void InitState(int seed) { s_seed = seed; s_calls = 0; s_rng = new System.Random(seed); }
        private static double Next() { s_calls++; return s_rng.NextDouble(); }
        public static float value => (float)Next();
        /// <summary>
        /// Next() is always below 1, so max is never returned, unlike Unity, whose float Range
        /// includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Next() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() * (max - min));
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        /// <summary>
        /// Uniform Euler angles do not give uniformly spread rotations, and rotationUniform reuses
        /// them, unlike Unity.
        /// </summary>
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7 }
    public enum SystemLanguage { English = 10, Spanish = 34, Unknown = 42 }

    public static partial class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.0.0";
        public static string productName => "StandIn";
        public static string unityVersion => "2022.3.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "data");
        public static string persistentDataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "streaming");
        /// <summary>
        /// Neither exits nor raises quitting, unlike a Unity player.
        /// </summary>
        public static void Quit() { }
        public static void OpenURL(string url) { }
        public static event Action quitting;
        /// <summary>
        /// Debug calls in this stub never raise this, unlike Unity, which raises it for each log
        /// message.
        /// </summary>
        public static event Action<string, string, LogType> logMessageReceived;
    }

    public static partial class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
        public static string deviceUniqueIdentifier => "standin-device";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 24000;
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null";
        public static bool supportsComputeShaders => false;
    }

}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal string m_name;
        public string name => m_name;
        public bool IsValid() => m_name != null;
        public bool isLoaded => m_name != null;
        public int buildIndex => 0;
        public GameObject[] GetRootGameObjects() { var list = new System.Collections.Generic.List<GameObject>(); foreach (var g in UnityEngine.PlayerLoop.AllGameObjects()) if (g.transform.parent == null) list.Add(g); return list.ToArray(); }
    }
    public enum LoadSceneMode { Single, Additive }
    public static partial class SceneManager
    {
        private static Scene s_active = new Scene { m_name = "start" };
        public static Scene GetActiveScene() => s_active;
        public static int sceneCount => 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>Switches the active scene by name (the host loads "main" when the world starts).</summary>
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// Swaps the scene and raises both events at once within the call, and never raises
        /// sceneUnloaded; Unity finishes a Single load on the next frame and unloads the old scene.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            var old = s_active; s_active = new Scene { m_name = name };
            activeSceneChanged?.Invoke(old, s_active);
            sceneLoaded?.Invoke(s_active, mode);
        }
    }
}

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2"); }
        public static string ToHtmlStringRGBA(Color c) { Color32 k = c; return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2") + k.a.ToString("X2"); }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#') { switch (s.ToLowerInvariant()) { case "red": color = Color.red; return true; case "white": color = Color.white; return true; case "black": color = Color.black; return true; case "green": color = Color.green; return true; case "blue": color = Color.blue; return true; case "yellow": color = Color.yellow; return true; default: return false; } }
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(System.Linq.Enumerable.Select(h, ch => new string(ch, 2)));
            if (h.Length != 6 && h.Length != 8) return false;
            try
            {
                byte r = Convert.ToByte(h.Substring(0, 2), 16), g = Convert.ToByte(h.Substring(2, 2), 16), b = Convert.ToByte(h.Substring(4, 2), 16), a = h.Length == 8 ? Convert.ToByte(h.Substring(6, 2), 16) : (byte)255;
                color = new Color32(r, g, b, a); return true;
            }
            catch (FormatException) { return false; }
        }
    }
}
