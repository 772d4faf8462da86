// Stand-in for the BepInEx 6 (IL2CPP) mod loader: plug-in base class and attributes, paths under
// the game folder, console logging, and a small chainloader that loads plug-in types in order.
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string? VersionRange { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public BepInDependency(string guid, string version) : this(guid) => VersionRange = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, so the attribute never limits loading; BepInEx keeps
        /// it and skips the plug-in in other processes.
        /// </summary>
        public BepInProcess(string processName) { }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host only: points every path under the game folder.</summary>
        public static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public object? Instance { get; internal set; }
        public string Location { get; internal set; } = "";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>Every line written, for a host that wants to read the log back.</summary>
        public static event Action<LogLevel, string, string>? LineWritten;

        public void Log(LogLevel level, object? data)
        {
            var text = data?.ToString() ?? "";
            // Every level goes straight to the console with no listener or level filter, whereas
            // BepInEx routes each record through its log listeners.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            LineWritten?.Invoke(level, SourceName, text);
        }

        public void LogFatal(object? data) => Log(LogLevel.Fatal, data);
        public void LogError(object? data) => Log(LogLevel.Error, data);
        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogMessage(object? data) => Log(LogLevel.Message, data);
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
        public void LogDebug(object? data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The loader's interpolated-string logging helpers; plain strings are used here.</summary>
    internal static class NamespaceMarker { }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        /// <summary>
        /// Only the path is kept: no file is read or written and saveOnInit is ignored, whereas
        /// BepInEx's ConfigFile loads an existing file and saves at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit) => ConfigFilePath = path;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; } = null!;
        public Configuration.ConfigFile Config { get; internal set; } = null!;

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Adds a component to the loader's persistent object.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            IL2CPPChainloader.s_manager ??= new UnityEngine.GameObject("BepInEx_Manager");
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>();
            return IL2CPPChainloader.s_manager.AddComponent<T>();
        }
    }

    public class IL2CPPChainloader
    {
        internal static UnityEngine.GameObject? s_manager;
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>
        /// Loads plug-in types in the order given: a plug-in whose hard dependency is not loaded is
        /// skipped with an error, as the loader does; otherwise its Load() runs.
        /// </summary>
        public void Load(params Type[] pluginTypes)
        {
            // Plug-ins load strictly in the order passed and VersionRange is never checked;
            // BepInEx sorts plug-ins by their dependencies first and also rejects a dependency
            // outside the version range.
            foreach (var type in pluginTypes)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException($"{type} has no BepInPlugin");
                if (Plugins.ContainsKey(meta.GUID)) continue;
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                var log = Logging.Logger.CreateLogSource(meta.Name);
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Log = log;
                plugin.Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
                Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin, Location = type.Assembly.Location };
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                plugin.Load();
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour self, System.Collections.IEnumerator routine) => self.StartCoroutine(routine);
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        /// <summary>The IL2CPP side takes the managed iterator as it is here.</summary>
        public static System.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => self;
    }
}
