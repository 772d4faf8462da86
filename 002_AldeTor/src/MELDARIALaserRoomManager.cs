/*
 * Loads laser room definitions from JSON files in a feature folder, keys them by resolved main
 * level layout, and spawns laser sensor objects when a level finishes building. Init creates the
 * folder and a template, loads every file, and starts a LiveEdit listener. Each level build
 * reloads from disk through a cache keyed on path, write time and length, then picks the
 * definitions for the active expedition's layout, clears earlier lasers and creates one component
 * per sensor. More than eight sensors are handed to a per-frame build driver, and a generation
 * counter that Clear bumps lets stale batches stop. Components are grouped by their Count value,
 * which toggle events use, and the last requested state per Count is remembered so components
 * built later match it.
 */
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using ExtraObjectiveSetup;
using ExtraObjectiveSetup.BaseClasses;
using ExtraObjectiveSetup.JSON;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AldeTor;

internal sealed class MELDARIALaserRoomManager
{
    /// <summary>
    /// One sensor of one definition waiting to be built. The replicator id is allotted in the
    /// constructor, so every item owns its id before any GameObject exists; BuildLaserSensor treats
    /// an id of zero as a failure.
    /// </summary>
    internal sealed class LaserRoomBuildItem
    {
        internal readonly MELDARIALaserRoomDefinition Definition;
        internal readonly MELDARIALaserRoomSensorDefinition Sensor;
        internal readonly int SensorIndex;
        internal readonly uint ReplicatorId;

        internal LaserRoomBuildItem(MELDARIALaserRoomDefinition definition, MELDARIALaserRoomSensorDefinition sensor, int sensorIndex)
        {
            Definition = definition;
            Sensor = sensor;
            SensorIndex = sensorIndex;
            ReplicatorId = EOSNetworking.AllotReplicatorID();
        }
    }

    /// <summary>
    /// Parsed result of one file plus the write time and length it was parsed from;
    /// TryLoadDefinitionFile reuses it only while both still match the file on disk.
    /// </summary>
    private sealed class CachedLaserRoomDefinitionFile
    {
        internal readonly long LastWriteUtcTicks;
        internal readonly long Length;
        internal readonly uint MainLevelLayout;
        internal readonly GenericExpeditionDefinition<MELDARIALaserRoomDefinition> Definition;

        internal CachedLaserRoomDefinitionFile(long lastWriteUtcTicks, long length, uint mainLevelLayout, GenericExpeditionDefinition<MELDARIALaserRoomDefinition> definition)
        {
            LastWriteUtcTicks = lastWriteUtcTicks;
            Length = length;
            MainLevelLayout = mainLevelLayout;
            Definition = definition;
        }
    }

    /// <summary>
    /// Creating the singleton runs the private constructor, which hooks Build and Clear to the
    /// level events.
    /// </summary>
    public static MELDARIALaserRoomManager Current { get; } = new MELDARIALaserRoomManager();
    private const string DefinitionFolderName = "LaserRoom";
    /// <summary>
    /// Eight or fewer build items are created at once inside Build; nine or more go to the deferred
    /// driver, four per frame.
    /// </summary>
    private const int ImmediateBuildLimit = 8;
    private const int DeferredBuildPerFrame = 4;

    /// <summary>
    /// Active definitions per resolved layout id; only one definition object per layout, so a later
    /// file for the same layout replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, GenericExpeditionDefinition<MELDARIALaserRoomDefinition>> _definitions = new();
    /// <summary>
    /// Components grouped by definition Count. Every sensor of every definition sharing a Count
    /// lands in the same list, and toggles act on the whole list.
    /// </summary>
    private readonly Dictionary<int, List<MELDARIALaserRoomComponent>> _lasers = new();
    /// <summary>
    /// Keyed by full file path, compared case-insensitively, matching seenFiles in
    /// ReloadDefinitionsFromDisk.
    /// </summary>
    private readonly Dictionary<string, CachedLaserRoomDefinitionFile> _definitionCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last requested enabled state per Count. Build seeds it from StartEnabled and SetLaserEnabled
    /// overwrites it, so lasers built afterwards can follow it.
    /// </summary>
    private readonly Dictionary<int, bool> _desiredEnabledStates = new();
    private readonly string _definitionPath = MELDARIAConfigPaths.GetFeaturePath(DefinitionFolderName);

    private LiveEditListener? _liveEditListener;
    private MELDARIALaserRoomBuildDriver? _buildDriver;
    /// <summary>
    /// Bumped by Clear; deferred batches carry the value they started with and stop once it
    /// changes.
    /// </summary>
    private int _buildGeneration;

    private MELDARIALaserRoomManager()
    {
        LevelAPI.OnBuildDone += Build;
        LevelAPI.OnLevelCleanup += Clear;
    }

    /// <summary>
    /// Any failure here is logged and swallowed. The listener is created only once, so calling Init
    /// again reloads files without adding a second FileChanged subscription.
    /// </summary>
    internal void Init()
    {
        try
        {
            EnsureDefinitionPath();
            ReloadDefinitionsFromDisk();
            if (_liveEditListener is null)
            {
                // Watches subfolders too, matching the recursive scan in
                // ReloadDefinitionsFromDisk.
                _liveEditListener = LiveEdit.CreateListener(_definitionPath, "*.json", includeSubFolders: true);
                _liveEditListener.FileChanged += FileChanged;
            }
            MELDARIARuntime.Log?.LogMessage($"LaserRoom definitions path: '{_definitionPath}'.");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"LaserRoom Init failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// The template is written only when missing, so user edits to it survive. It is a *.json in
    /// the scanned folder, so it is loaded like any other definition file.
    /// </summary>
    private void EnsureDefinitionPath()
    {
        Directory.CreateDirectory(_definitionPath);
        string templatePath = Path.Combine(_definitionPath, "Template.json");
        if (File.Exists(templatePath))
        {
            return;
        }

        File.WriteAllText(templatePath, CreateTemplateJson());
        MELDARIARuntime.Log?.LogMessage($"LaserRoom template generated: '{templatePath}'.");
    }

    private string CreateTemplateJson()
    {
        return """
{
  "MainLevelLayout": "Layout-T-L1",
  "Definitions": [
    {
      "Count": 0,
      "Enabled": true,
      "StartEnabled": true,
      "Radius": 0.06,
      "DamagePerSecond": 8.0,
      "DamagePlayers": true,
      "VisualLayers": 1,
      "CoreWidthScale": 1.0,
      "GlowWidthScale": 1.0,
      "LightIntensity": 0.0,
      "LightRange": 3.0,
      "Color": { "r": 1.0, "g": 0.0, "b": 0.0, "a": 1.0 },
      "SensorType": "BASIC",
      "MovingSpeedMulti": 1.0,
      "LaserGroup": [
        {
          "StartPosition": { "x": 100.0, "y": 1.5, "z": -50.0 },
          "EndPosition": { "x": 112.0, "y": 1.5, "z": -50.0 },
          "MovingPosition": [
            { "x": 100.0, "y": 1.5, "z": -50.0 }
          ]
        }
      ]
    }
  ]
}

""";
    }

    /// <summary>
    /// Parses the changed content directly and merges it into _definitions without rebuilding the
    /// whole map, so an entry for a layout the file no longer names stays until the next full
    /// reload. The cache is restamped so the next reload of an unchanged file needs no reparse.
    /// </summary>
    private void FileChanged(LiveEditEventArgs e)
    {
        MELDARIARuntime.Log?.LogMessage($"LaserRoom LiveEdit file changed: '{e.FullPath}'.");
        LiveEdit.TryReadFileContent(e.FullPath, content =>
        {
            if (TryLoadDefinitionContent(content, e.FullPath, out uint mainLevelLayout, out GenericExpeditionDefinition<MELDARIALaserRoomDefinition>? conf) && conf is not null)
            {
                TryRefreshDefinitionCache(e.FullPath, mainLevelLayout, conf);
                AddDefinitions(mainLevelLayout, conf, e.FullPath);
            }
        });
    }

    /// <summary>
    /// Builds into a separate dictionary and swaps it into _definitions only after the scan. A file
    /// that fails, or throws, is counted and skipped rather than ending the reload. When two files
    /// resolve to the same layout, the one enumerated later wins.
    /// </summary>
    private void ReloadDefinitionsFromDisk()
    {
        var rebuiltDefinitions = new Dictionary<uint, GenericExpeditionDefinition<MELDARIALaserRoomDefinition>>();
        int filesLoaded = 0;
        int filesFailed = 0;
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string file in Directory.EnumerateFiles(_definitionPath, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                seenFiles.Add(file);
                if (!TryLoadDefinitionFile(file, out uint mainLevelLayout, out GenericExpeditionDefinition<MELDARIALaserRoomDefinition>? conf) || conf is null)
                {
                    filesFailed++;
                    continue;
                }

                AddDefinitions(rebuiltDefinitions, mainLevelLayout, conf, file);
                filesLoaded++;
            }
            catch (Exception ex)
            {
                filesFailed++;
                _definitionCache.Remove(file);
                MELDARIARuntime.Log?.LogError($"LaserRoom config load failed for '{file}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Drops cache entries for files that were not found in this scan, so deleted files do not
        // linger.
        PruneDefinitionCache(seenFiles);

        _definitions.Clear();
        foreach (KeyValuePair<uint, GenericExpeditionDefinition<MELDARIALaserRoomDefinition>> kv in rebuiltDefinitions)
        {
            _definitions[kv.Key] = kv.Value;
        }

        string layoutSummary = rebuiltDefinitions.Count == 0
            ? "<none>"
            : string.Join(",", rebuiltDefinitions.Keys.OrderBy(id => id));
        MELDARIARuntime.Log?.LogMessage($"LaserRoom config reload complete. FilesLoaded={filesLoaded}, FilesFailed={filesFailed}, MainLevelLayouts={layoutSummary}.");
    }

    /// <summary>
    /// Returns the cached parse when the file's ticks and length both match. Otherwise it rereads
    /// and reparses, caching success and evicting the entry on failure.
    /// </summary>
    private bool TryLoadDefinitionFile(string file, out uint mainLevelLayout, out GenericExpeditionDefinition<MELDARIALaserRoomDefinition>? conf)
    {
        mainLevelLayout = 0;
        conf = null;

        FileInfo fileInfo = new(file);
        // A cached full-file reload can happen often around LiveEdit/level setup.
        if (_definitionCache.TryGetValue(file, out CachedLaserRoomDefinitionFile? cached) &&
            cached.LastWriteUtcTicks == fileInfo.LastWriteTimeUtc.Ticks &&
            cached.Length == fileInfo.Length)
        {
            mainLevelLayout = cached.MainLevelLayout;
            conf = cached.Definition;
            return conf is not null;
        }

        string content = File.ReadAllText(file);
        if (!TryLoadDefinitionContent(content, file, out mainLevelLayout, out conf) || conf is null)
        {
            _definitionCache.Remove(file);
            return false;
        }

        _definitionCache[file] = new CachedLaserRoomDefinitionFile(fileInfo.LastWriteTimeUtc.Ticks, fileInfo.Length, mainLevelLayout, conf);
        return true;
    }

    /// <summary>
    /// Parses with comments and trailing commas allowed and finds MainLevelLayout
    /// case-insensitively. The raw element, a string in the template, is resolved by the timed
    /// terminal sequence manager. The document is then rewritten with the numeric id before
    /// deserializing, and the id is stamped onto the result again. Any exception is logged and
    /// yields false.
    /// </summary>
    private bool TryLoadDefinitionContent(
        string content,
        string file,
        out uint mainLevelLayout,
        out GenericExpeditionDefinition<MELDARIALaserRoomDefinition>? conf)
    {
        mainLevelLayout = 0;
        conf = null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(content, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });

            if (!TryGetPropertyCaseInsensitive(document.RootElement, "MainLevelLayout", out JsonElement mainLevelLayoutElement))
            {
                MELDARIARuntime.Log?.LogError($"LaserRoom config '{file}' is missing MainLevelLayout.");
                return false;
            }

            if (!MELDARIATimedTerminalSequenceManager.TryResolveMainLevelLayoutForExternalConfig(
                mainLevelLayoutElement,
                out mainLevelLayout,
                out string mainLevelLayoutDescription))
            {
                MELDARIARuntime.Log?.LogError($"LaserRoom config '{file}' MainLevelLayout could not be resolved: {mainLevelLayoutElement}.");
                return false;
            }

            string rewritten = RewriteMainLevelLayout(document.RootElement, mainLevelLayout);
            conf = EOSJson.Deserialize<GenericExpeditionDefinition<MELDARIALaserRoomDefinition>>(rewritten);
            if (conf is null)
            {
                MELDARIARuntime.Log?.LogError($"LaserRoom config '{file}' deserialized to null.");
                return false;
            }

            conf.MainLevelLayout = mainLevelLayout;
            MELDARIARuntime.Log?.LogMessage($"LaserRoom config '{file}' MainLevelLayout resolved as {mainLevelLayout} ({mainLevelLayoutDescription}).");
            return true;
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"LaserRoom config '{file}' parse failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. EnumerateObject throws when the
    /// root is not a JSON object, and the caller's catch turns that into a load failure.
    /// </summary>
    private static bool TryGetPropertyCaseInsensitive(JsonElement element, string name, out JsonElement value)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Copies every top-level property in order, replacing any case variant of MainLevelLayout with
    /// a numeric property spelled exactly "MainLevelLayout". For example, "mainlevellayout": "X"
    /// becomes "MainLevelLayout": N, where N is the resolved id.
    /// </summary>
    private static string RewriteMainLevelLayout(JsonElement root, uint mainLevelLayout)
    {
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, "MainLevelLayout", StringComparison.OrdinalIgnoreCase))
            {
                writer.WriteNumber("MainLevelLayout", mainLevelLayout);
            }
            else
            {
                property.WriteTo(writer);
            }
        }
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private void AddDefinitions(uint mainLevelLayout, GenericExpeditionDefinition<MELDARIALaserRoomDefinition> conf, string file)
    {
        AddDefinitions(_definitions, mainLevelLayout, conf, file);
    }

    /// <summary>
    /// Stamps the layout on conf and stores it, logging when an existing entry for that layout is
    /// overwritten.
    /// </summary>
    private static void AddDefinitions(Dictionary<uint, GenericExpeditionDefinition<MELDARIALaserRoomDefinition>> target, uint mainLevelLayout, GenericExpeditionDefinition<MELDARIALaserRoomDefinition> conf, string file)
    {
        conf.MainLevelLayout = mainLevelLayout;
        if (target.ContainsKey(mainLevelLayout))
        {
            MELDARIARuntime.Log?.LogMessage($"LaserRoom config reload replaced MainLevelLayout {mainLevelLayout} from file '{file}'.");
        }

        target[mainLevelLayout] = conf;
    }

    /// <summary>
    /// Reloads from disk on every level build, so file edits apply even without LiveEdit, and
    /// unchanged files come from the cache. Lasers are cleared only when the active layout has
    /// definitions, and each failure is caught and logged.
    /// </summary>
    private void Build()
    {
        try
        {
            ReloadDefinitionsFromDisk();
            if (RundownManager.ActiveExpedition is null)
            {
                MELDARIARuntime.Log?.LogWarning("LaserRoom Build skipped: ActiveExpedition is null.");
                return;
            }

            uint layoutId = RundownManager.ActiveExpedition.LevelLayoutData;
            if (!_definitions.TryGetValue(layoutId, out GenericExpeditionDefinition<MELDARIALaserRoomDefinition>? conf))
            {
                MELDARIARuntime.Log?.LogMessage($"LaserRoom Build: no LaserRoom definitions for LevelLayoutData={layoutId}.");
                return;
            }

            // Clear bumps the generation and cancels any pending batch before new items reserve
            // ids.
            Clear();
            var buildItems = new List<LaserRoomBuildItem>();
            foreach (MELDARIALaserRoomDefinition def in conf.Definitions)
            {
                if (!def.Enabled)
                {
                    continue;
                }

                // Definitions sharing a Count share one state slot, and the last enabled
                // definition's StartEnabled wins.
                _desiredEnabledStates[def.Count] = def.StartEnabled;
                List<MELDARIALaserRoomSensorDefinition> sensors = GetSensors(def);
                for (int i = 0; i < sensors.Count; i++)
                {
                    buildItems.Add(new LaserRoomBuildItem(def, sensors[i], i));
                }
            }

            // For example, three enabled definitions with four sensors each give 12 items, which
            // is more than 8, so the build is deferred.
            if (buildItems.Count > ImmediateBuildLimit)
            {
                StartDeferredBuild(buildItems, layoutId, conf.Definitions.Count);
                return;
            }

            int built = 0;
            for (int i = 0; i < buildItems.Count; i++)
            {
                LaserRoomBuildItem item = buildItems[i];
                if (BuildLaserSensor(item.Definition, item.Sensor, item.SensorIndex, item.ReplicatorId))
                {
                    built++;
                }
            }
            MELDARIARuntime.Log?.LogMessage($"LaserRoom Build: LevelLayoutData={layoutId}, Definitions={conf.Definitions.Count}, Lasers={built}.");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"LaserRoom Build failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates one tracked GameObject named by Count and sensor index, sets the definition and
    /// sensor on its component, calls Setup with the reserved id, and files the component under its
    /// Count.
    /// </summary>
    private bool BuildLaserSensor(MELDARIALaserRoomDefinition def, MELDARIALaserRoomSensorDefinition sensor, int sensorIndex, uint replicatorId)
    {
        // Deferred batches reserve replicator ids while enqueueing, not object creation,
        // so a failed build step can never consume another sensor's reserved network identity.
        if (replicatorId == 0)
        {
            MELDARIARuntime.Log?.LogError($"LaserRoom Count={def.Count}: could not reserve a network replicator id.");
            return false;
        }

        GameObject laserObject = new($"MELDARIA_LaserRoom_{def.Count}_{sensorIndex}");
        MELDARIALevelObjectTracker.Current.Track(laserObject, DefinitionFolderName);
        MELDARIALaserRoomComponent component = laserObject.AddComponent<MELDARIALaserRoomComponent>();
        component.Definition = def;
        component.Sensor = sensor;
        component.Setup(replicatorId);
        // SetEnabled runs only when the stored state differs from StartEnabled. For example, with
        // StartEnabled true and Count 3 disabled by an event during a deferred batch, the stored
        // false makes later Count 3 lasers start disabled.
        if (_desiredEnabledStates.TryGetValue(def.Count, out bool enabled) && enabled != def.StartEnabled)
        {
            component.SetEnabled(enabled);
        }

        if (!_lasers.TryGetValue(def.Count, out List<MELDARIALaserRoomComponent>? components))
        {
            components = new();
            _lasers[def.Count] = components;
        }
        components.Add(component);
        return true;
    }

    /// <summary>
    /// LaserGroup takes precedence over SensorGroup. When both are null or empty, a single sensor
    /// is made from the definition's own start, end and moving positions, with a null
    /// MovingPosition becoming an empty list. The first two cases return the definition's own list.
    /// </summary>
    private static List<MELDARIALaserRoomSensorDefinition> GetSensors(MELDARIALaserRoomDefinition def)
    {
        if (def.LaserGroup is not null && def.LaserGroup.Count > 0)
        {
            return def.LaserGroup;
        }

        if (def.SensorGroup is not null && def.SensorGroup.Count > 0)
        {
            return def.SensorGroup;
        }

        return new List<MELDARIALaserRoomSensorDefinition>
        {
            new()
            {
                StartPosition = def.StartPosition,
                EndPosition = def.EndPosition,
                MovingPosition = def.MovingPosition ?? new List<MELDARIAVec3>()
            }
        };
    }

    /// <summary>
    /// Goes on only when EnsureHostExecution returns true for this event; otherwise nothing changes
    /// here.
    /// </summary>
    internal void SetLaserEnabledFromEvent(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.ToggleLaserRoom, eventData))
        {
            return;
        }

        SetLaserEnabled(eventData.Count, eventData.Enabled);
    }

    /// <summary>
    /// The state is stored before the lookup, so a toggle for a Count with no components yet still
    /// applies to components built later in this level. Components Unity reports as destroyed are
    /// skipped and not counted in Changed.
    /// </summary>
    internal void SetLaserEnabled(int count, bool enabled)
    {
        _desiredEnabledStates[count] = enabled;
        if (!_lasers.TryGetValue(count, out List<MELDARIALaserRoomComponent>? components) || components.Count == 0)
        {
            MELDARIARuntime.Log?.LogWarning($"LaserRoom {(enabled ? "enable" : "disable")} skipped: Count={count} was not found.");
            return;
        }

        int changed = 0;
        foreach (MELDARIALaserRoomComponent component in components)
        {
            if (component == null)
            {
                continue;
            }

            component.SetEnabled(enabled);
            changed++;
        }

        MELDARIARuntime.Log?.LogMessage($"LaserRoom {(enabled ? "enabled" : "disabled")} Count={count}, Changed={changed}.");
    }

    private void Clear()
    {
        // A cleanup cancels any older deferred batch before building a new level. Queued items are
        // cheap and contain no Unity object refs, so dropping them is safe.
        _buildGeneration++;
        if (_buildDriver != null)
        {
            _buildDriver.Cancel();
        }

        // Destroys the whole GameObject of each live component, not just the component; ones
        // already destroyed are skipped.
        foreach (List<MELDARIALaserRoomComponent> components in _lasers.Values)
        {
            foreach (MELDARIALaserRoomComponent? component in components)
            {
                if (component != null)
                {
                    Object.Destroy(component.gameObject);
                }
            }
        }

        _lasers.Clear();
        // Build seeds the states again from StartEnabled, so toggles made before the next build do
        // not carry over.
        _desiredEnabledStates.Clear();
    }

    private void StartDeferredBuild(List<LaserRoomBuildItem> buildItems, uint layoutId, int definitionCount)
    {
        EnsureBuildDriver();
        // A missing driver must not strand the level without objects. The synchronous path is
        // the deliberate fallback.
        if (_buildDriver == null)
        {
            int built = 0;
            for (int i = 0; i < buildItems.Count; i++)
            {
                LaserRoomBuildItem item = buildItems[i];
                if (BuildLaserSensor(item.Definition, item.Sensor, item.SensorIndex, item.ReplicatorId))
                {
                    built++;
                }
            }
            MELDARIARuntime.Log?.LogWarning($"LaserRoom deferred build driver unavailable; built synchronously. LevelLayoutData={layoutId}, Definitions={definitionCount}, Lasers={built}.");
            return;
        }

        // The driver receives the current generation and checks it through BuildDeferredItem and
        // IsBuildGenerationActive, so a later Clear makes the rest of this batch a no-op.
        int generation = _buildGeneration;
        _buildDriver.Begin(this, generation, layoutId, definitionCount, buildItems, DeferredBuildPerFrame);
        MELDARIARuntime.Log?.LogMessage($"LaserRoom Build deferred: LevelLayoutData={layoutId}, Definitions={definitionCount}, PendingLasers={buildItems.Count}, PerFrame={DeferredBuildPerFrame}.");
    }

    /// <summary>
    /// Creates the driver once and keeps it across scene loads with DontDestroyOnLoad, so later
    /// levels reuse the same object.
    /// </summary>
    private void EnsureBuildDriver()
    {
        if (_buildDriver != null)
        {
            return;
        }

        GameObject driverObj = new("MELDARIA_LaserRoom_BuildDriver");
        Object.DontDestroyOnLoad(driverObj);
        _buildDriver = driverObj.AddComponent<MELDARIALaserRoomBuildDriver>();
    }

    internal bool BuildDeferredItem(int generation, LaserRoomBuildItem item)
    {
        // Re-check the generation at the actual allocation point so a queued batch can safely
        // abort if the next Build/Clear happens after this frame has already started processing.
        return generation == _buildGeneration && BuildLaserSensor(item.Definition, item.Sensor, item.SensorIndex, item.ReplicatorId);
    }

    /// <summary>
    /// Lets the driver stop a batch early once Clear has bumped the generation.
    /// </summary>
    internal bool IsBuildGenerationActive(int generation)
    {
        return generation == _buildGeneration;
    }

    /// <summary>
    /// Restamps the cache entry with the file's current write time and length after a LiveEdit
    /// parse. If reading the file info fails, the entry is dropped so the next reload parses again.
    /// </summary>
    private void TryRefreshDefinitionCache(string file, uint mainLevelLayout, GenericExpeditionDefinition<MELDARIALaserRoomDefinition> conf)
    {
        try
        {
            FileInfo fileInfo = new(file);
            _definitionCache[file] = new CachedLaserRoomDefinitionFile(fileInfo.LastWriteTimeUtc.Ticks, fileInfo.Length, mainLevelLayout, conf);
        }
        catch
        {
            _definitionCache.Remove(file);
        }
    }

    private void PruneDefinitionCache(HashSet<string> seenFiles)
    {
        // Keys are copied to a list first because removing entries while enumerating the
        // dictionary's keys would throw.
        List<string> missingFiles = _definitionCache.Keys.Where(file => !seenFiles.Contains(file)).ToList();
        for (int i = 0; i < missingFiles.Count; i++)
        {
            _definitionCache.Remove(missingFiles[i]);
        }
    }
}
