// Stand-in for the BepInEx plugin loader: plugin attributes, BaseUnityPlugin, config files, logging, paths and a
// chainloader that finds [BepInPlugin] classes, orders them by GUID and [BepInDependency] and starts each as a component.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; Flags = DependencyFlags.HardDependency; MinimumVersion = new Version(MinimumDependencyVersion); }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; } public string IncompatibilityGUID { get; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute { public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; } public string ProcessName { get; } }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = MetadataHelper.GetMetadata(this);
            Info = Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Type == GetType()) ?? new PluginInfo { Metadata = meta, Type = GetType(), Instance = this };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            // A class without [BepInPlugin] still gets a log source and a config file named after
            // its type in this stub, whereas BepInEx throws in this constructor when the attribute
            // is missing.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static partial class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
        public static BepInPlugin GetMetadata(Type t) => (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
        public static IEnumerable<BepInDependency> GetDependencies(Type t) => t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>();
    }

    public static partial class Paths
    {
        private static string s_root = Path.Combine(Path.GetTempPath(), "mt-standin");
        /// <summary>Host: where the game folder lies (BepInEx/config, BepInEx/plugins ... below it).</summary>
        public static void SetGameRoot(string root) { s_root = root; Directory.CreateDirectory(ConfigPath); Directory.CreateDirectory(PluginPath); }
        public static string GameRootPath => s_root;
        public static string BepInExRootPath => Path.Combine(s_root, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string BepInExConfigPath => Path.Combine(BepInExRootPath, "config", "BepInEx.cfg");
        public static string ManagedPath => AppContext.BaseDirectory;
        /// <summary>
        /// Fixed to valheim under the chosen root in this stub, whereas BepInEx takes the
        /// executable path and process name from the running game.
        /// </summary>
        public static string ExecutablePath => Path.Combine(s_root, "valheim");
        public static string ProcessName => "valheim";
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(p => p.Instance).Where(p => p != null).ToList();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Finds every [BepInPlugin] class in the assemblies, orders them by GUID and their dependencies, skips one whose
        /// hard dependency is missing, and creates each as a component of one manager object.</summary>
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            var log = Logger.CreateLogSource("BepInEx");
            HarmonyLib.HarmonyXExtensions.Apply();
            var found = new Dictionary<string, PluginInfo>();
            foreach (var asm in assemblies)
                foreach (var t in SafeTypes(asm))
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = MetadataHelper.GetMetadata(t);
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID); continue; }
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Type = t, Dependencies = MetadataHelper.GetDependencies(t).ToArray(), Location = asm.Location };
                }
            var ordered = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            void Visit(PluginInfo p)
            {
                if (state.TryGetValue(p.Metadata.GUID, out int s)) return;
                state[p.Metadata.GUID] = 1;
                foreach (var d in p.Dependencies) if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                state[p.Metadata.GUID] = 2; ordered.Add(p);
            }
            // Placing com.jotunn.jotunn first is particular to this stub; BepInEx orders plugins
            // by GUID and their dependencies only.
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID == "com.jotunn.jotunn" ? 0 : 1).ThenBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            foreach (var p in ordered)
            {
                // Only hard dependencies are checked here, and only by GUID. BepInEx also refuses
                // a plugin whose dependency is older than MinimumVersion, one that has a loaded
                // BepInIncompatibility, or one whose BepInProcess list leaves out the game.
                var missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0) { log.LogError("Could not load [" + p + "] because it has missing dependencies: " + string.Join(", ", missing.Select(d => d.DependencyGUID))); continue; }
                log.LogInfo("Loading [" + p + "]");
                PluginInfos[p.Metadata.GUID] = p;
                try { p.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type); }
                catch (Exception ex) { PluginInfos.Remove(p.Metadata.GUID); log.LogError("Error loading [" + p + "]: " + ex); }
            }
            log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; } public LogLevel Level { get; } public ILogSource Source { get; }
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }
    public partial interface ILogSource { string SourceName { get; } event EventHandler<LogEventArgs> LogEvent; }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data) { var e = new LogEventArgs(data, level, this); LogEvent?.Invoke(this, e); Logger.Write(e); }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }

    public static partial class Logger
    {
        /// <summary>Every message of every source; the host prints them.</summary>
        public static event Action<LogEventArgs> Written;
        /// <summary>
        /// The new source is not registered anywhere in this stub, whereas BepInEx adds each new
        /// source to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(LogEventArgs e) { if (Written != null) Written(e); else Console.WriteLine(e.ToString()); }
        public static void Log(LogLevel level, object data) => Write(new LogEventArgs(data, level, new ManualLogSource("Log")));
    }
}
