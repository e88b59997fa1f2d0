/*
 * Samples frame intervals, garbage-collection counts, hardware CPU/GPU timings, network stats and
 * per-method Harmony timings on Unity's main loop, and writes a text report about every ten
 * seconds and on disable. FrameProfiler creates the writer on enable, and two seconds later
 * patches two kinds of methods. The first kind is the loop methods of plugin MonoBehaviours. The
 * second kind is the patch methods that other Harmony owners applied from plugin assemblies. Each
 * patched method gets a timestamp prefix and a finalizer that add elapsed ticks to a Stat table
 * shared under one lock. LateUpdate closes each frame and Report drains the window into
 * DiagnosticLogWriter, whose single thread appends it to disk.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using PRIRONOR.Foundation.Public.Diagnostics;

namespace PRIRONOR.Foundation.Kernel
{
    /// <summary>
    /// Hands report strings to one background thread that appends them to a log file, keeping disk
    /// work off the caller's thread; reports that cannot be queued or written are counted, not
    /// retried.
    /// </summary>
    internal sealed class DiagnosticLogWriter : IDisposable
    {
        /// <summary>
        /// Bounded to eight pending reports; when full, Enqueue does not block and the report is
        /// lost and counted in _dropped.
        /// </summary>
        private readonly BlockingCollection<string> _queue = new BlockingCollection<string>(8);
        private readonly Thread _worker;
        private readonly string _path;
        private int _dropped;
        /// <summary>
        /// Read with Volatile so the main thread sees increments made by both Enqueue and the
        /// writer thread.
        /// </summary>
        internal int Dropped { get { return Volatile.Read(ref _dropped); } }
        internal DiagnosticLogWriter(string path)
        {
            _path = path;
            // A background thread cannot keep the process alive at exit.
            _worker = new Thread(Write) { IsBackground = true, Name = "MT diagnostic log" };
            _worker.Start();
        }
        internal void Enqueue(string report)
        {
            if (!_queue.IsAddingCompleted && !_queue.TryAdd(report)) Interlocked.Increment(ref _dropped);
        }
        private void Write()
        {
            // Blocks until a report arrives; the loop ends only after CompleteAdding and once the
            // queue is empty, so reports queued before Dispose are still written.
            foreach (string report in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // Once the log reaches 16 MiB (16,777,216 bytes) it is renamed to the same
                    // path plus .previous, replacing any older copy, so at most two files exist
                    // and the next append starts a fresh log.
                    if (File.Exists(_path) && new FileInfo(_path).Length >= 16 * 1024 * 1024L)
                    {
                        string previous = _path + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(_path, previous);
                    }
                    File.AppendAllText(_path, report);
                }
                catch (IOException) { Interlocked.Increment(ref _dropped); }
                catch (UnauthorizedAccessException) { Interlocked.Increment(ref _dropped); }
            }
        }
        public void Dispose()
        {
            _queue.CompleteAdding();
            // Waits up to one second for pending writes; the queue is disposed only if the thread
            // has finished with it.
            if (_worker.Join(1000)) _queue.Dispose();
        }
    }

    /// <summary>
    /// Order 32000 runs this LateUpdate after most other scripts' LateUpdate, so their time for the
    /// current frame is already in FrameTicks when the top method is picked and reset.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class FrameProfiler : MonoBehaviour
    {
        /// <summary>
        /// Ticks, Max and Calls cover the current report window; FrameTicks covers only the current
        /// frame and only calls on the main thread.
        /// </summary>
        private sealed class Stat { internal string Name; internal long Ticks, Max, FrameTicks; internal int Calls; }
        /// <summary>
        /// A frame of 50 ms or more, the GC counts that rose during it, and the heaviest method of
        /// that frame and of the frame before.
        /// </summary>
        private struct Spike { internal int Frame, Gc0, Gc1, Gc2; internal float Ms; internal double TopMs, PreviousTopMs; internal string Method, PreviousMethod; }
        private static readonly string[] Loops = { "Update", "LateUpdate", "FixedUpdate", "OnGUI" };
        /// <summary>
        /// Keyed by the original patched method; End records only methods present here, and Gate
        /// guards it because End can run on any thread.
        /// </summary>
        private static readonly Dictionary<MethodBase, Stat> Stats = new Dictionary<MethodBase, Stat>();
        private static readonly object Gate = new object();
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at 10,000,000 Hz one tick is 0.0001 ms.
        /// </summary>
        private static readonly double ToMs = 1000.0 / Stopwatch.Frequency;
        /// <summary>
        /// AddOwned skips patches with this owner, so the profiler never times its own Begin/End.
        /// </summary>
        private const string HarmonyId = "elriren.mt.foundation.profiler";
        private Harmony _harmony;
        private DiagnosticLogWriter _writer;
        private float _nextReport;
        private int _count, _spikeCount, _gc0, _gc1, _gc2, _timingSamples;
        private double _sum, _worst, _gpu, _cpu;
        private long _lastReportTicks;
        private string _previousTop;
        private double _previousTopMs;
        /// <summary>
        /// Ring of frame intervals in ms; past 4096 frames in one window older samples are
        /// overwritten, and percentiles cover the newest 4096.
        /// </summary>
        private readonly float[] _frames = new float[4096];
        /// <summary>
        /// Per report window; spikes beyond 128 are not recorded.
        /// </summary>
        private readonly Spike[] _spikes = new Spike[128];
        private readonly FrameTiming[] _timing = new FrameTiming[1];
        /// <summary>
        /// Id of the thread that ran OnEnable, Unity's main thread; End adds to FrameTicks only for
        /// calls on it.
        /// </summary>
        private static int _thread;
        private void OnEnable()
        {
            useGUILayout = false;
            _thread = Thread.CurrentThread.ManagedThreadId;
            // Baselines so the first frame's GC deltas count from enable, not from process start.
            _gc0 = GC.CollectionCount(0); _gc1 = GC.CollectionCount(1); _gc2 = GC.CollectionCount(2);
            _nextReport = Time.unscaledTime + 10f;
            _writer = new DiagnosticLogWriter(Path.Combine(BepInEx.Paths.BepInExRootPath, "MT_Rendimiento.log"));
            PerfProbe.SetEnabled(true);
            // Harmony.GetAllPatchedMethods returns only methods patched by the time Install runs,
            // so patching waits two seconds.
            Invoke(nameof(Install), 2f);
        }
        private void OnDisable()
        {
            CancelInvoke();
            // Unpatching first stops End from touching Stats while the final report and clear run.
            _harmony?.UnpatchSelf(); _harmony = null;
            // Report is queued before Dispose, so the writer still writes this partial window.
            if (_count > 0) Report();
            PerfProbe.SetEnabled(false);
            _writer?.Dispose(); _writer = null;
            lock (Gate) Stats.Clear();
        }
        private static bool IsPluginAssembly(Assembly assembly)
        {
            // Dynamic assemblies have no file location; this assembly is checked separately by
            // callers.
            if (assembly == null || assembly.IsDynamic || assembly == typeof(FrameProfiler).Assembly) return false;
            string location = assembly.Location;
            // The trailing separator keeps a sibling folder whose name merely starts with the
            // plugin path from matching.
            return !string.IsNullOrEmpty(location) && location.StartsWith(BepInEx.Paths.PluginPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        private void Install()
        {
            // Covers a disable during the two-second delay and a second invocation.
            if (!isActiveAndEnabled || _harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            // Collects the prefix, postfix and finalizer methods of other owners; the patched
            // methods themselves are not added here.
            foreach (MethodBase original in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info != null)
                {
                    AddOwned(info.Prefixes, targets);
                    AddOwned(info.Postfixes, targets);
                    AddOwned(info.Finalizers, targets);
                }
            }
            StringBuilder report = new StringBuilder("\nSESSION " + DateTime.Now.ToString("O") + "\n");
            report.Append("Inclusive timings: nested rows overlap; do not sum. Transpiled vanilla bodies, coroutines, native/GPU work and uninstrumented methods are not attributed. Instrumentation adds overhead. SECTION rows are named sub-blocks; alloc skips samples in which a GC ran and (GC in max) marks a worst sample that contained one.\n");
            foreach (BepInEx.PluginInfo plugin in Chainloader.PluginInfos.Values) report.AppendLine("PLUGIN " + plugin.Metadata.GUID + " " + plugin.Metadata.Version);
            // Adds loop methods declared directly on non-generic MonoBehaviour types in plugin
            // assemblies and this one, minus the profiler itself; the HashSet drops duplicates
            // with the patch methods.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!IsPluginAssembly(assembly) && assembly != typeof(FrameProfiler).Assembly) continue;
                Type[] types;
                // Types that fail to load come back as null entries in ex.Types and are skipped
                // below.
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type type in types)
                {
                    if (type == null || type == typeof(FrameProfiler) || type.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                    foreach (string name in Loops)
                    {
                        // Only parameterless overloads declared on the type itself; an inherited
                        // loop method is found on the type that declares it.
                        MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (method != null && !method.IsAbstract) targets.Add(method);
                    }
                }
            }
            // Priority.First takes the timestamp before other prefixes; the finalizer records time
            // even when the method throws.
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(FrameProfiler), nameof(Begin))) { priority = Priority.First };
            HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(FrameProfiler), nameof(End)));
            int patched = 0;
            foreach (MethodBase method in targets)
            {
                // Open generic methods and methods without an IL body are skipped.
                if (method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                // Registered before patching so the first call finds its Stat; removed again if
                // Patch throws.
                lock (Gate) Stats[method] = new Stat { Name = Name(method) };
                try { _harmony.Patch(method, prefix: pre, finalizer: post); patched++; }
                catch (Exception ex) { lock (Gate) Stats.Remove(method); report.AppendLine("SKIPPED " + Name(method) + ": " + ex.Message); }
            }
            report.AppendLine("Instrumented methods: " + patched);
            _writer.Enqueue(report.ToString());
            UnityEngine.Debug.Log("[MT Perfil] " + patched + " methods. BepInEx/MT_Rendimiento.log (development overhead; inclusive timings)."); }
        private static void AddOwned(IEnumerable<Patch> patches, HashSet<MethodBase> targets)
        {
            foreach (Patch patch in patches)
                if (patch.owner != HarmonyId && patch.PatchMethod != null && (IsPluginAssembly(patch.PatchMethod.DeclaringType?.Assembly) || patch.PatchMethod.DeclaringType?.Assembly == typeof(FrameProfiler).Assembly)) targets.Add(patch.PatchMethod);
        }
        /// <summary>
        /// Harmony keeps __state per call, so nested and recursive calls each keep their own start
        /// time.
        /// </summary>
        private static void Begin(out long __state) { __state = Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Returns the incoming exception unchanged: a throwing method still throws, otherwise null
        /// means none.
        /// </summary>
        private static Exception End(long __state, MethodBase __originalMethod, Exception __exception)
        {
            long elapsed = Stopwatch.GetTimestamp() - __state;
            lock (Gate)
                if (__originalMethod != null && Stats.TryGetValue(__originalMethod, out Stat stat))
                {
                    stat.Ticks += elapsed; stat.Calls++; if (elapsed > stat.Max) stat.Max = elapsed;
                    // Ticks includes calls from any thread, but spike attribution uses main-thread
                    // time only.
                    if (Thread.CurrentThread.ManagedThreadId == _thread) stat.FrameTicks += elapsed;
                }
            return __exception;
        }
        private void LateUpdate()
        {
            // Unscaled delta, so time scale does not change the measured interval.
            float ms = Time.unscaledDeltaTime * 1000f;
            _frames[_count % _frames.Length] = ms; _count++; _sum += ms;
            if (ms > _worst) _worst = ms;
            int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
            Stat top = null;
            lock (Gate)
            {
                // Top is the stat with the largest FrameTicks; when all are zero it is the first
                // entry and its TopMs reads 0.
                foreach (Stat stat in Stats.Values) if (top == null || stat.FrameTicks > top.FrameTicks) top = stat;
                // Example: a 62.5 ms frame during which the gen-0 count went from 40 to 41 stores
                // Gc0=1.
                if (ms >= 50f && _spikeCount < _spikes.Length)
                    _spikes[_spikeCount++] = new Spike { Frame = Time.frameCount, Ms = ms, Gc0 = gc0 - _gc0, Gc1 = gc1 - _gc1, Gc2 = gc2 - _gc2, Method = top != null ? top.Name : null, TopMs = top != null ? top.FrameTicks * ToMs : 0, PreviousMethod = _previousTop, PreviousTopMs = _previousTopMs };
                _previousTop = top != null ? top.Name : null;
                _previousTopMs = top != null ? top.FrameTicks * ToMs : 0;
                // The values just read become the previous-frame attribution for the next spike.
                foreach (Stat stat in Stats.Values) stat.FrameTicks = 0;
            }
            _gc0 = gc0; _gc1 = gc1; _gc2 = gc2;
            // Hardware timings are summed only when the feature is on; otherwise Report prints the
            // unavailable line.
            if (FrameTimingManager.IsFeatureEnabled())
            {
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, _timing) > 0)
                {
                    _cpu += _timing[0].cpuFrameTime; _gpu += _timing[0].gpuFrameTime; _timingSamples++;
                }
            }
            if (Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;
            Report();
        }
        private void Report()
        {
            long reportStart = Stopwatch.GetTimestamp();
            StringBuilder report = new StringBuilder();
            // Sorting scrambles the ring, which is harmless because _count is reset at the end and
            // refilling starts at index zero.
            int live = Math.Min(_count, _frames.Length);
            Array.Sort(_frames, 0, live);
            // Percentiles take the lower rank: with 100 samples p95 reads index 94 and p99 index
            // 98; with 4096 they read 3890 and 4054.
            report.AppendFormat(CultureInfo.InvariantCulture,
                "\n[{0:O}] frames={1} avg={2:F2}ms worst={3:F2}ms p95={4:F2}ms p99={5:F2}ms (last {6} samples)\n",
                DateTime.Now, _count, _sum / Math.Max(1, _count), _worst,
                live > 0 ? _frames[(live - 1) * 95 / 100] : 0, live > 0 ? _frames[(live - 1) * 99 / 100] : 0, live);
            report.AppendFormat(CultureInfo.InvariantCulture,
                "MEM managed={0:F1}MiB unity={1:F1}MiB GC totals={2}/{3}/{4}\n",
                GC.GetTotalMemory(false) / 1048576.0, UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / 1048576.0, _gc0, _gc1, _gc2);
            if (_timingSamples > 0) report.AppendFormat(CultureInfo.InvariantCulture, "TIMING cpu={0:F2}ms gpu={1:F2}ms (hardware samples, may be delayed)\n", _cpu / _timingSamples, _gpu / _timingSamples);
            else report.AppendLine("TIMING cpu/gpu unavailable in this game configuration; no GPU attribution possible.");
            if (ZNet.instance != null)
            {
                ZNet.instance.GetNetStats(out float toughness, out float delayQuality, out int ping, out float up, out float down);
                report.AppendFormat(CultureInfo.InvariantCulture, "NET peers={0} ping={1}ms quality={2:F2}/{3:F2} out={4:F0}B/s in={5:F0}B/s\n",
                    ZNet.instance.GetPeerConnections(), ping, toughness, delayQuality, up, down);
            }
            List<Stat> stats = new List<Stat>();
            lock (Gate)
            {
                foreach (Stat stat in Stats.Values) if (stat.Calls > 0) stats.Add(stat);
                // Descending by window ticks; only the top 30 are written.
                stats.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
                for (int i = 0; i < stats.Count && i < 30; i++)
                {
                    Stat stat = stats[i];
                    // Example: 500,000 ticks at 10 MHz is 50 ms, and over 500 frames that is 0.100
                    // ms/frame.
                    report.AppendFormat(CultureInfo.InvariantCulture, "METHOD {0:F3}ms/frame calls={1} max={2:F3}ms {3}\n",
                        stat.Ticks * ToMs / Math.Max(1, _count), stat.Calls, stat.Max * ToMs, stat.Name);
                }
                // Reset under the same lock as End, so no call lands between reading and
                // resetting.
                foreach (Stat stat in Stats.Values) { stat.Ticks = stat.Max = 0; stat.Calls = 0; }
            }
            PerfProbe.AppendReport(report, _count);
            for (int i = 0; i < _spikeCount; i++)
            {
                Spike spike = _spikes[i];
                report.AppendFormat(CultureInfo.InvariantCulture,
                    "SPIKE frame={0} interval={1:F2}ms gc={2}/{3}/{4} same-frame-top={5:F3}ms {6} prev-frame-top={7:F3}ms {8} (correlation, not proof)\n",
                    spike.Frame, spike.Ms, spike.Gc0, spike.Gc1, spike.Gc2, spike.TopMs, spike.Method ?? "unattributed", spike.PreviousTopMs, spike.PreviousMethod ?? "unattributed");
                _spikes[i] = default(Spike);
            }
            // A report's own cost is known only at its end, so each report prints the previous
            // one's duration.
            report.AppendFormat(CultureInfo.InvariantCulture, "SELF previous-report={0:F2}ms writer-dropped={1}; report generation can affect the following frame. Spike buffer limit={2}.\n", _lastReportTicks * ToMs, _writer?.Dropped ?? 0, _spikes.Length);
            _writer?.Enqueue(report.ToString());
            _count = _spikeCount = _timingSamples = 0; _sum = _worst = _cpu = _gpu = 0;
            _lastReportTicks = Stopwatch.GetTimestamp() - reportStart;
        }
        private static string Name(MethodBase method) => method.DeclaringType?.Assembly.GetName().Name + " " + method.DeclaringType?.FullName + "." + method.Name;
    }
}
