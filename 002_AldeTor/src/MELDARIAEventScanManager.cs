/*
 * Loads per-level event scan definitions from JSON files under a feature folder, keyed by main
 * level layout, and builds scan components into the level when its build finishes. Init creates
 * the folder and a template, loads every file and starts a live-edit listener. Each level build
 * reloads from disk, clears earlier scans, rents a pooled object per definition, and registers its
 * component by filter name, filter hash and index. It then creates index groups that watch sets of
 * indexed scans. Level cleanup returns scan objects to the pool and empties every registry, and a
 * per-path cache skips re-parsing unchanged files.
 */
using ExtraObjectiveSetup.BaseClasses;
using ExtraObjectiveSetup.JSON;
using GTFO.API;
using GTFO.API.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

using Object = UnityEngine.Object;	
namespace AldeTor;

internal sealed class MELDARIAEventScanManager
{
    /// <summary>
    /// The single instance subscribes Build and Clear to level events when it is constructed, so
    /// these hooks exist from the first use of the class, even before Init runs.
    /// </summary>
    public static MELDARIAEventScanManager Current { get; } = new();
    private const string DefinitionFolderName = "EventScan";

    private MELDARIAEventScanManager()
    {
        LevelAPI.OnBuildDone += Build;
        LevelAPI.OnLevelCleanup += Clear;
    }

    public void Init()
    {
        try
        {
            // The folder must exist before the reload; otherwise the reload logs a warning and
            // empties the definitions. The listener is created only once, so calling Init again
            // reloads the files without adding a second FileChanged handler.
            EnsureDefinitionPath();
            ReloadDefinitionsFromDisk();

            if (_liveEditListener == null)
            {
                _liveEditListener = LiveEdit.CreateListener(_definitionPath, "*.json", true);
                _liveEditListener.FileChanged += FileChanged;
            }

            MELDARIARuntime.Log?.LogMessage($"EventScan definitions path: '{_definitionPath}'.");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan Init failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists. The template is written only when
    /// it is absent, so edits to it are kept. Being a .json file, it is loaded on later reloads
    /// like any other definition file.
    /// </summary>
    private void EnsureDefinitionPath()
    {
        Directory.CreateDirectory(_definitionPath);

        string templatePath = Path.Combine(_definitionPath, "Template.json");
        if (File.Exists(templatePath))
            return;

        var template = new GenericExpeditionDefinition<MELDARIAEventScanDefinition>();
        File.WriteAllText(templatePath, EOSJson.Serialize(template));
        MELDARIARuntime.Log?.LogMessage($"EventScan template generated: '{templatePath}'.");
    }

    private void BuildEventScan(MELDARIAEventScanDefinition def)
    {
        try
        {
            // A zero position counts as unset. Such a definition gets no object and no index
            // entry, so any group that requires its index later logs that index as missing.
            if (def.Position.ToVector3() == Vector3.zero)
            {
                MELDARIARuntime.Log?.LogWarning($"EventScan '{def.WorldEventObjectFilter}' skipped because Position is 0,0,0.");
                return;
            }

            if (MELDARIAAssets.EventScan == null)
            {
                MELDARIARuntime.Log?.LogError($"EventScan '{def.WorldEventObjectFilter}' skipped because MELDARIA EventScan asset is not loaded.");
                return;
            }

            // For example, filter "DoorA" with Index 3 gives "MELDARIA_EventScan_DoorA_3".
            string objectName = $"MELDARIA_EventScan_{def.WorldEventObjectFilter}_{def.Index}";
            var eventObj = MELDARIAVisualObjectPool.Current.Rent(objectName, MELDARIAAssets.EventScan, DefinitionFolderName);
            eventObj.name = objectName;

            var comp = eventObj.AddComponent<MELDARIAEventScanComponent>();
            comp.def = def;
            comp.ExecuteEventsLocally = true;
            comp.Setup();

            // A component without a replicator is destroyed and its object returned to the pool
            // before registration, so every registered scan has a non-null StateReplicator, and the
            // toggle code depends on that.
            if (comp.StateReplicator == null)
            {
                // Only the component is destroyed; the GameObject itself goes back to the pool for
                // reuse.
                Object.Destroy(comp);
                MELDARIAVisualObjectPool.Current.Return(eventObj);
                MELDARIARuntime.Log?.LogError($"EventScan '{def.WorldEventObjectFilter}' was not registered because setup did not complete.");
                return;
            }
            RegisterEventScan(def.WorldEventObjectFilter, comp);
            RegisterEventScanIndex(def, comp);
            MELDARIARuntime.Log?.LogMessage($"EventScan build '{def.WorldEventObjectFilter}': Index={def.Index}, RequiredEventScanIndices=[{string.Join(",", def.RequiredEventScanIndices)}], Prefab='MELDARIA EventScan AssetBundle', Radius={def.Radius}");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan build failed for '{def.WorldEventObjectFilter}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Several scans may share one filter, so each filter maps to a list. The hash map keeps the
    /// first filter seen for each hash and never stores hash 0. A filter whose hash is 0, or that
    /// collides with an earlier one, cannot be found through TryGetWorldEventObjectFilterByHash.
    /// </summary>
    private void RegisterEventScan(string worldEventObjectFilter, MELDARIAEventScanComponent comp)
    {
        if (!_eventScans.TryGetValue(worldEventObjectFilter, out var list))
        {
            list = new List<MELDARIAEventScanComponent>();
            _eventScans[worldEventObjectFilter] = list;
        }
        list.Add(comp);

        int hash = MELDARIANetworkEventProxy.StableHash(worldEventObjectFilter);
        if (hash != 0 && !_eventScanFiltersByHash.ContainsKey(hash))
            _eventScanFiltersByHash[hash] = worldEventObjectFilter;
    }

    /// <summary>
    /// A negative index leaves the scan reachable by filter only. On a duplicate index, the scan
    /// registered first keeps the slot.
    /// </summary>
    private void RegisterEventScanIndex(MELDARIAEventScanDefinition def, MELDARIAEventScanComponent comp)
    {
        if (def.Index < 0)
        {
            MELDARIARuntime.Log?.LogWarning($"EventScan '{def.WorldEventObjectFilter}' has Index={def.Index}; it cannot be referenced by RequiredEventScanIndices.");
            return;
        }

        if (_eventScansByIndex.ContainsKey(def.Index))
        {
            MELDARIARuntime.Log?.LogError($"EventScan index {def.Index} is duplicated. RequiredEventScanIndices will use the first scan registered for this index.");
            return;
        }

        _eventScansByIndex[def.Index] = comp;
    }

    /// <summary>
    /// Every group is handed the shared index dictionary, so every scan must be registered before
    /// this runs; Build calls it after all BuildEventScan calls. Definitions skipped during
    /// building still form groups here.
    /// </summary>
    private void BuildIndexGroups(IEnumerable<MELDARIAEventScanDefinition> defs)
    {
        foreach (MELDARIAEventScanDefinition def in defs)
        {
            // A null list is treated as empty, and such definitions form no group.
            List<int> required = def.RequiredEventScanIndices ?? new List<int>();
            if (required.Count == 0)
                continue;

            // Negative indices are dropped, duplicates removed and the rest sorted; for example
            // [5,-1,2,5] becomes [2,5], while [-1] becomes empty and is logged.
            List<int> distinctRequired = required.Where(index => index >= 0).Distinct().OrderBy(index => index).ToList();
            if (distinctRequired.Count == 0)
            {
                MELDARIARuntime.Log?.LogError($"EventScan index group '{def.WorldEventObjectFilter}' has no valid RequiredEventScanIndices.");
                continue;
            }

            // A group is still created when some required indices are missing; the loop below only
            // logs them.
            var group = new MELDARIAEventScanIndexGroup(def, distinctRequired, _eventScansByIndex);
            _indexGroups.Add(group);

            foreach (int index in distinctRequired)
            {
                if (!_eventScansByIndex.ContainsKey(index))
                    MELDARIARuntime.Log?.LogError($"EventScan index group '{def.WorldEventObjectFilter}' requires missing Index={index}.");
            }

            // The first evaluation passes false, so no events are executed while the level is
            // being set up.
            group.Evaluate(false);
            MELDARIARuntime.Log?.LogMessage($"EventScan index group '{def.WorldEventObjectFilter}' registered RequiredEventScanIndices=[{string.Join(",", distinctRequired)}], UseRequiredEventScanIndicesEvents={def.UseRequiredEventScanIndicesEvents}. Normal EventsOnActivate/EventsOnDeactivate remain local to each EventScan.");
        }
    }
    /// <summary>
    /// Deactivating disables every scan under the filter that is not already Disabled. Activating
    /// moves only Disabled scans to Waiting and leaves scans in other states as they are. This
    /// relies on every registered scan having a StateReplicator.
    /// </summary>
    public void ToggleEventScanState(string worldEventObjectFilter, bool active = true)
    {
        if (!_eventScans.ContainsKey(worldEventObjectFilter))
        {
            MELDARIARuntime.Log?.LogError($"ToggleEventScanState: {worldEventObjectFilter} does not correspond to any event scans!");
            return;
        }

        foreach (var eventScan in _eventScans[worldEventObjectFilter])
        {
            if (!active && eventScan.StateReplicator.State.Status != MELDARIAEventScanState.Disabled)
            {
                eventScan.ChangeToState(MELDARIAEventScanState.Disabled);
            }
            else if (active && eventScan.StateReplicator.State.Status == MELDARIAEventScanState.Disabled)
            {
                eventScan.ChangeToState(MELDARIAEventScanState.Waiting);
            }
        }
    }

    /// <summary>
    /// Definitions are reloaded first so that file changes since the last load take effect. The
    /// early returns happen before Clear, so in those cases any earlier scans stay until level
    /// cleanup. Clear runs before building so that a rebuild does not duplicate scans.
    /// </summary>
    private void Build()
    {
        try
        {
            ReloadDefinitionsFromDisk();

            if (RundownManager.ActiveExpedition == null)
            {
                MELDARIARuntime.Log?.LogWarning("EventScan Build skipped: ActiveExpedition is null.");
                return;
            }

            uint levelLayout = RundownManager.ActiveExpedition.LevelLayoutData;
            if (!definitions.ContainsKey(levelLayout))
            {
                MELDARIARuntime.Log?.LogMessage($"EventScan Build: no EventScan definitions for LevelLayoutData={levelLayout}.");
                return;
            }

            var expeditionDef = definitions[levelLayout];
            if (expeditionDef.Definitions.Count == 0)
            {
                MELDARIARuntime.Log?.LogMessage($"EventScan Build: LevelLayoutData={levelLayout}, no EventScan definitions.");
                return;
            }

            if (!MELDARIAAssets.EnsureEventScanLoaded())
            {
                MELDARIARuntime.Log?.LogError($"EventScan Build skipped: MELDARIA EventScan asset is not loaded for LevelLayoutData={levelLayout}.");
                return;
            }

            Clear();
            MELDARIARuntime.Log?.LogMessage($"EventScan Build: LevelLayoutData={levelLayout}, Definitions={expeditionDef.Definitions.Count}.");
            // BuildEventScan catches its own exceptions, so one failing definition does not stop
            // the others.
            expeditionDef.Definitions.ForEach(BuildEventScan);
            BuildIndexGroups(expeditionDef.Definitions);
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan Build failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
    /// <summary>
    /// A changed file is parsed and replaces only the entry for its layout. Scans that are already
    /// built are not touched; the change applies at the next Build. A file that fails to parse
    /// leaves the current definitions as they are.
    /// </summary>
    private void FileChanged(LiveEditEventArgs e)
    {
        MELDARIARuntime.Log?.LogMessage($"EventScan LiveEdit file changed: '{e.FullPath}'.");
        LiveEdit.TryReadFileContent(e.FullPath, content =>
        {
            if (TryLoadDefinitionContent(content, e.FullPath, out var conf) && conf != null)
                AddDefinitions(conf, e.FullPath);
        });
    }

    private void ReloadDefinitionsFromDisk()
    {
        try
        {
            // A missing folder empties the definitions, so Build then finds no layout.
            if (string.IsNullOrWhiteSpace(_definitionPath) || !Directory.Exists(_definitionPath))
            {
                MELDARIARuntime.Log?.LogWarning($"EventScan definitions path does not exist: '{_definitionPath}'.");
                definitions.Clear();
                return;
            }

            // Results go into a new dictionary that is swapped in at the end, so an exception
            // partway through keeps the previous definitions. When two files share a
            // MainLevelLayout, the one enumerated later wins, yet both count as loaded.
            var loaded = new Dictionary<uint, GenericExpeditionDefinition<MELDARIAEventScanDefinition>>();
            int filesLoaded = 0;
            int filesFailed = 0;
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string file in Directory.EnumerateFiles(_definitionPath, "*.json", SearchOption.AllDirectories))
            {
                seenFiles.Add(file);
                if (TryLoadDefinitionFile(file, out var conf) && conf != null)
                {
                    loaded[conf.MainLevelLayout] = conf;
                    filesLoaded++;
                }
                else
                {
                    filesFailed++;
                }
            }

            // Cache entries for files that no longer exist are dropped. The set uses the same
            // case-insensitive comparison as the cache.
            PruneDefinitionCache(seenFiles);
            definitions = loaded;
            string layouts = loaded.Count == 0 ? "<none>" : string.Join(",", loaded.Keys.OrderBy(id => id));
            MELDARIARuntime.Log?.LogMessage($"EventScan config reload complete. FilesLoaded={filesLoaded}, FilesFailed={filesFailed}, MainLevelLayouts={layouts}.");
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan config reload failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private bool TryLoadDefinitionFile(string file, out GenericExpeditionDefinition<MELDARIAEventScanDefinition>? conf)
    {
        conf = null;
        try
        {
            var fileInfo = new FileInfo(file);
            // A hit needs both the write time and the length to match, and it returns the same
            // cached definition object without parsing.
            if (_definitionCache.TryGetValue(file, out var cached)
                && cached.LastWriteUtcTicks == fileInfo.LastWriteTimeUtc.Ticks
                && cached.Length == fileInfo.Length)
            {
                conf = cached.Definition;
                // The revive store forgets its captures at each build start, so it captures again.
                MELDARIAReviveSidecarStore.Capture(File.ReadAllText(file), conf);
                return conf != null;
            }

            string content = File.ReadAllText(file);
            // A failed parse evicts the entry, so the file is parsed again on the next reload.
            if (!TryLoadDefinitionContent(content, file, out conf) || conf == null)
            {
                _definitionCache.Remove(file);
                return false;
            }

            _definitionCache[file] = new CachedEventScanDefinitionFile(fileInfo.LastWriteTimeUtc.Ticks, fileInfo.Length, conf);
            return true;
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan config reload failed for '{file}': {ex.GetType().Name}: {ex.Message}");
            _definitionCache.Remove(file);
            return false;
        }
    }

    /// <summary>
    /// A null result from deserialization counts as a failure. A parsed definition is passed,
    /// together with its raw text, to four sidecar stores.
    /// </summary>
    private bool TryLoadDefinitionContent(string content, string file, out GenericExpeditionDefinition<MELDARIAEventScanDefinition>? conf)
    {
        conf = null;
        try
        {
            conf = EOSJson.Deserialize<GenericExpeditionDefinition<MELDARIAEventScanDefinition>>(content);
            if (conf == null)
            {
                MELDARIARuntime.Log?.LogWarning($"EventScan config reload skipped null definition file: '{file}'.");
                return false;
            }

            // Sidecar capture runs when the content is parsed; on a cache hit only the revive store
            // captures again.
            MELDARIAType2003SidecarStore.Capture(content, conf);
            MELDARIAType2004SidecarStore.Capture(content, conf);
            MELDARIAType2005SidecarStore.Capture(content, conf);
            MELDARIAReviveSidecarStore.Capture(content, conf);
            return true;
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogError($"EventScan config reload failed for '{file}': {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private void AddDefinitions(GenericExpeditionDefinition<MELDARIAEventScanDefinition> conf, string file)
    {
        // Refreshing the cache first lets the next disk reload match this file's write time and
        // length and reuse this parsed object. If the file info cannot be read, the entry is
        // evicted instead.
        TryRefreshDefinitionCache(file, conf);

        // A layout that already exists is overwritten, and the overwrite is logged.
        if (definitions.ContainsKey(conf.MainLevelLayout))
            MELDARIARuntime.Log?.LogMessage($"EventScan config reload replaced MainLevelLayout {conf.MainLevelLayout} from file '{file}'.");

        definitions[conf.MainLevelLayout] = conf;
    }

    private void TryRefreshDefinitionCache(string file, GenericExpeditionDefinition<MELDARIAEventScanDefinition> conf)
    {
        try
        {
            var fileInfo = new FileInfo(file);
            _definitionCache[file] = new CachedEventScanDefinitionFile(fileInfo.LastWriteTimeUtc.Ticks, fileInfo.Length, conf);
        }
        catch
        {
            _definitionCache.Remove(file);
        }
    }

    private void PruneDefinitionCache(HashSet<string> seenFiles)
    {
        // The keys are copied to a list first because a dictionary cannot be changed while its
        // keys are being enumerated.
        var removedFiles = _definitionCache.Keys.Where(file => !seenFiles.Contains(file)).ToList();
        for (int index = 0; index < removedFiles.Count; index++)
            _definitionCache.Remove(removedFiles[index]);
    }

    private void Clear()
    {
        foreach (var eventScanList in _eventScans.Values)
        {
            foreach (var eventScan in eventScanList)
            {
                // Unity defers Object.Destroy until the end of the frame, so the component's
                // gameObject can still be read on the next line.
                Object.Destroy(eventScan);
                MELDARIAVisualObjectPool.Current.Return(eventScan.gameObject);
            }
        }

        // All four registries are emptied together, so no filter, hash, index or group still
        // points at a returned object.
        _eventScans.Clear();
        _eventScanFiltersByHash.Clear();
        _eventScansByIndex.Clear();
        _indexGroups.Clear();
    }

    internal bool TryGetWorldEventObjectFilterByHash(int hash, out string worldEventObjectFilter)
    {
        return _eventScanFiltersByHash.TryGetValue(hash, out worldEventObjectFilter);
    }

    /// <summary>
    /// The flag is passed to each group; Build's initial evaluation uses false.
    /// </summary>
    internal void EvaluateIndexGroups(bool executeEvents)
    {
        foreach (var group in _indexGroups)
            group.Evaluate(executeEvents);
    }

    private LiveEditListener? _liveEditListener = null;
    private readonly string _definitionPath = MELDARIAConfigPaths.GetFeaturePath(DefinitionFolderName);
    /// <summary>
    /// This field is not readonly because a reload replaces the whole dictionary.
    /// </summary>
    private Dictionary<uint, GenericExpeditionDefinition<MELDARIAEventScanDefinition>> definitions = new();
    private readonly Dictionary<string, List<MELDARIAEventScanComponent>> _eventScans = new();
    /// <summary>
    /// Keys are file paths compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, CachedEventScanDefinitionFile> _definitionCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> _eventScanFiltersByHash = new();
    private readonly Dictionary<int, MELDARIAEventScanComponent> _eventScansByIndex = new();
    private readonly List<MELDARIAEventScanIndexGroup> _indexGroups = new();

    /// <summary>
    /// Stores a file's write time and length, the fingerprint that decides whether a reload can
    /// reuse the stored definition.
    /// </summary>
    private sealed class CachedEventScanDefinitionFile
    {
        internal readonly long LastWriteUtcTicks;
        internal readonly long Length;
        internal readonly GenericExpeditionDefinition<MELDARIAEventScanDefinition> Definition;

        internal CachedEventScanDefinitionFile(long lastWriteUtcTicks, long length, GenericExpeditionDefinition<MELDARIAEventScanDefinition> definition)
        {
            LastWriteUtcTicks = lastWriteUtcTicks;
            Length = length;
            Definition = definition;
        }
    }
}
