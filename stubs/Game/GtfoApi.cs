// Stand-in for the GTFO-API mod: level and game events that the host raises, named network events
// (what is sent is printed; what another peer sends is injected by the host), asset bundles read
// from BepInEx/Assets/AssetBundles, live edit on a FileSystemWatcher, JSON converters.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SNetwork;
using UnityEngine;

namespace GTFO.API
{
    [BepInPlugin("dev.gtfomodding.gtfo-api", "GTFO-API", "0.6.1")]
    public sealed class APIPlugin : BasePlugin
    {
        public override void Load() => Log.LogInfo("GTFO-API stand-in ready");
    }

    public static class LevelAPI
    {
        public static event Action? OnBuildStart;
        public static event Action? OnBuildDone;
        public static event Action? OnEnterLevel;
        public static event Action? OnLevelCleanup;

        public static void RaiseBuildStart() => OnBuildStart?.Invoke();
        public static void RaiseBuildDone() => OnBuildDone?.Invoke();
        public static void RaiseEnterLevel() => OnEnterLevel?.Invoke();
        public static void RaiseLevelCleanup() => OnLevelCleanup?.Invoke();
    }

    public static class EventAPI
    {
        public static event Action? OnManagersSetup;
        public static event Action? OnAssetsLoaded;
        public static event Action? OnExpeditionStarted;
        public static event Action? OnCheckpointReached;
        public static event Action? OnCheckpointReloaded;
        public static event Action<eGameStateName, eGameStateName>? OnGameStateChanged;

        static EventAPI()
        {
            GameStateManager.OnGameStateChanged += (from, to) => OnGameStateChanged?.Invoke(from, to);
            CheckpointManager.OnCheckpointStored += () => OnCheckpointReached?.Invoke();
            CheckpointManager.OnCheckpointReloaded += () => OnCheckpointReloaded?.Invoke();
        }

        public static void RaiseManagersSetup() => OnManagersSetup?.Invoke();
        public static void RaiseAssetsLoaded() => OnAssetsLoaded?.Invoke();
        public static void RaiseExpeditionStarted() => OnExpeditionStarted?.Invoke();
    }

    public sealed class ApiStatusInfo
    {
        public bool Ready { get; internal set; } = true;
    }

    public static class NetworkAPI
    {
        private static readonly Dictionary<string, (Type Type, Action<ulong, object> Handler)> s_events = new();
        private static readonly JsonSerializerOptions s_json = new()
        {
            IncludeFields = true,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver { Modifiers = { WithNonPublicStructFields } },
        };

        /// <summary>A struct payload goes over the wire as its memory, so its non-public fields travel too.</summary>
        private static void WithNonPublicStructFields(System.Text.Json.Serialization.Metadata.JsonTypeInfo info)
        {
            if (info.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object || !info.Type.IsValueType) return;
            foreach (var f in info.Type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                if (f.Name.StartsWith('<')) continue;
                var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                p.Get = f.GetValue;
                p.Set = f.SetValue;
                info.Properties.Add(p);
            }
        }

        public static ApiStatusInfo Status { get; } = new();

        public static bool IsEventRegistered(string eventName) => s_events.ContainsKey(eventName);

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct
        {
            if (s_events.ContainsKey(eventName)) throw new ArgumentException($"An event named {eventName} is already registered");
            s_events[eventName] = (typeof(T), (sender, payload) => onReceive(sender, (T)payload));
        }

        /// <summary>An event whose payload is raw bytes (printed and injected as UTF-8 text).</summary>
        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive)
        {
            if (s_events.ContainsKey(eventName)) throw new ArgumentException($"An event named {eventName} is already registered");
            s_events[eventName] = (typeof(byte[]), (sender, payload) => onReceive(sender, (byte[])payload));
        }

        /// <summary>
        /// Here and in the InvokeEvent overloads below, channelType is ignored and nothing leaves
        /// the process, while GTFO-API sends the payload to the target peers on that channel.
        /// </summary>
        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_Player target, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical)
        {
            if (!s_events.ContainsKey(eventName)) throw new InvalidOperationException($"Event {eventName} is not registered");
            Console.WriteLine($"[Net] send {eventName} to {target.NickName}: {System.Text.Encoding.UTF8.GetString(payload)}");
        }

        public static void InvokeEvent<T>(string eventName, T payload, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
            => Send(eventName, payload, "all");

        public static void InvokeEvent<T>(string eventName, T payload, SNet_Player target, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
            => Send(eventName, payload, target.NickName);

        public static void InvokeEvent<T>(string eventName, T payload, List<SNet_Player> targets, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
            => Send(eventName, payload, string.Join(",", targets.Select(t => t.NickName)));

        private static void Send<T>(string eventName, T payload, string to)
        {
            if (!s_events.ContainsKey(eventName)) throw new InvalidOperationException($"Event {eventName} is not registered");
            Console.WriteLine($"[Net] send {eventName} to {to}: {JsonSerializer.Serialize(payload, s_json)}");
        }

        /// <summary>Host: a message from another peer (its sender lookup) reaches the handler; a free-sized one's bytes are the UTF-8 of json.</summary>
        public static void Inject(string eventName, ulong sender, string json)
        {
            if (!s_events.TryGetValue(eventName, out var ev)) throw new InvalidOperationException($"Event {eventName} is not registered");
            ev.Handler(sender, ev.Type == typeof(byte[]) ? System.Text.Encoding.UTF8.GetBytes(json) : JsonSerializer.Deserialize(json, ev.Type, s_json)!);
        }
    }

    public static class AssetAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new(StringComparer.OrdinalIgnoreCase);

        public static event Action? OnStartupAssetsLoaded;
        public static event Action? OnAssetBundlesLoaded;
        public static event Action? OnImplReady;

        public static T? GetLoadedAsset<T>(string path) where T : UnityEngine.Object
            => s_assets.TryGetValue(path, out var o) ? o as T : null;

        public static UnityEngine.Object? GetLoadedAsset(string path) => s_assets.TryGetValue(path, out var o) ? o : null;

        public static bool ContainsAsset(string path) => s_assets.ContainsKey(path);

        public static void RegisterAsset(string path, UnityEngine.Object asset) => s_assets[path] = asset;

        /// <summary>Host: loads every bundle of BepInEx/Assets/AssetBundles and raises the asset events.</summary>
        public static void LoadBundlesAndRaise()
        {
            OnImplReady?.Invoke();
            OnStartupAssetsLoaded?.Invoke();
            var folder = Path.Combine(Paths.BepInExRootPath, "Assets", "AssetBundles");
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var bundle = AssetBundle.LoadFromFile(file);
                    if (bundle == null) continue;
                    foreach (var name in bundle.GetAllAssetNames()) s_assets[name] = bundle.LoadAsset(name)!;
                }
            OnAssetBundlesLoaded?.Invoke();
        }
    }

    public static class LocalizationAPI
    {
        public static Localization.Language CurrentLanguage { get; set; } = Localization.Language.English;
    }
}

namespace Localization
{
    public enum Language { English = 1, French, Italian, German, Spanish, Russian, Portuguese_Brazil, Polish, Japanese, Korean, Chinese_Traditional, Chinese_Simplified }
}

namespace GTFO.API.Utilities
{
    public sealed class LiveEditEventArgs
    {
        public string FullPath { get; init; } = "";
        public string FileName { get; init; } = "";
        public LiveEditEventType Type { get; init; }
    }

    public enum LiveEditEventType { Created, Deleted, Renamed, Changed }

    public delegate void LiveEditEventHandler(LiveEditEventArgs e);

    /// <summary>Watches a folder; a change is reported on the next frame, on the game thread.</summary>
    public sealed class LiveEditListener : IDisposable
    {
        private readonly FileSystemWatcher m_watcher;
        public event LiveEditEventHandler? FileChanged;
        public event LiveEditEventHandler? FileCreated;
        public event LiveEditEventHandler? FileDeleted;
        public event LiveEditEventHandler? FileRenamed;

        internal LiveEditListener(string path, string filter, bool includeSubDirectories)
        {
            Directory.CreateDirectory(path);
            m_watcher = new FileSystemWatcher(path, filter) { IncludeSubdirectories = includeSubDirectories, NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
            m_watcher.Changed += (_, e) => LiveEdit.Post(() => FileChanged?.Invoke(new LiveEditEventArgs { FullPath = e.FullPath, FileName = e.Name ?? "", Type = LiveEditEventType.Changed }));
            m_watcher.Created += (_, e) => LiveEdit.Post(() => { FileCreated?.Invoke(new LiveEditEventArgs { FullPath = e.FullPath, FileName = e.Name ?? "", Type = LiveEditEventType.Created }); FileChanged?.Invoke(new LiveEditEventArgs { FullPath = e.FullPath, FileName = e.Name ?? "", Type = LiveEditEventType.Changed }); });
            m_watcher.Deleted += (_, e) => LiveEdit.Post(() => FileDeleted?.Invoke(new LiveEditEventArgs { FullPath = e.FullPath, FileName = e.Name ?? "", Type = LiveEditEventType.Deleted }));
            m_watcher.Renamed += (_, e) => LiveEdit.Post(() => FileRenamed?.Invoke(new LiveEditEventArgs { FullPath = e.FullPath, FileName = e.Name ?? "", Type = LiveEditEventType.Renamed }));
            m_watcher.EnableRaisingEvents = true;
        }

        public void StopListen() => m_watcher.EnableRaisingEvents = false;
        public void StartListen() => m_watcher.EnableRaisingEvents = true;
        public void Dispose() => m_watcher.Dispose();
    }

    public static class LiveEdit
    {
        private static readonly List<Action> s_pending = new();
        private static readonly List<LiveEditListener> s_listeners = new();

        static LiveEdit() => StandIn.Frames.OnFrame += _ => Flush();

        public static LiveEditListener CreateListener(string path, string filter, bool includeSubFolders)
        {
            var l = new LiveEditListener(path, filter, includeSubFolders);
            s_listeners.Add(l);
            return l;
        }

        public static void TryReadFileContent(string filePath, Action<string> onReaded)
        {
            for (int i = 0; i < 5; i++)
            {
                try { onReaded(File.ReadAllText(filePath)); return; }
                catch (IOException) { Thread.Sleep(20); }
            }
        }

        internal static void Post(Action a) { lock (s_pending) s_pending.Add(a); }

        /// <summary>Host: changes a file, then waits until a watcher has queued that change (at most timeoutMs), and a little longer for its repeats.</summary>
        internal static void AwaitChange(Action change, int timeoutMs)
        {
            int before;
            lock (s_pending) before = s_pending.Count;
            change();
            if (SpinWait.SpinUntil(() => { lock (s_pending) return s_pending.Count > before; }, timeoutMs)) Thread.Sleep(50);
        }

        /// <summary>Runs the file changes seen since the last frame (the watcher's thread only queues them).</summary>
        public static void Flush()
        {
            Action[] due;
            lock (s_pending) { due = s_pending.ToArray(); s_pending.Clear(); }
            foreach (var a in due) a();
        }
    }

    public static class CoroutineDispatcher
    {
        public static StandIn.Coroutine StartCoroutine(IEnumerator routine) => StandIn.Frames.Start(routine);
    }
}

namespace GTFO.API.Extensions
{
    public static class Il2CppExtensions
    {
        public static Il2CppSystem.Collections.Generic.List<T> ToIl2Cpp<T>(this List<T> list) => new(list);
    }
}

namespace GTFO.API.JSON.Converters
{
    /// <summary>Reads a LocalizedText as a text block id (number) or an untranslated string.</summary>
    public sealed class LocalizedTextConverter : JsonConverter<Localization.LocalizedText>
    {
        private static readonly GameData.LocalizedTextJsonConverter s_inner = new();

        public override Localization.LocalizedText Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) => s_inner.Read(ref reader, t, o);

        public override void Write(Utf8JsonWriter w, Localization.LocalizedText v, JsonSerializerOptions o) => s_inner.Write(w, v, o);
    }
}
