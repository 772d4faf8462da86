/*
 * Loads the EventScan prefab once asset bundles are available. It first asks GTFO-API's AssetAPI
 * for any of several spellings of the prefab path, then falls back to opening a bundle file from a
 * set of candidate folders on disk. Init stores the result in the static EventScan property, and
 * EnsureEventScanLoaded calls Init again so that a failed earlier attempt is retried on demand. A
 * disk bundle that yields the prefab is kept in _eventScanBundle for reuse; one that does not is
 * unloaded. Every failure is logged as a warning and leaves EventScan null rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using CellMenu;
using GTFO.API;
using UnityEngine;

namespace AldeTor
{
    internal static class MELDARIAAssets
    {
        /// <summary>
        /// Set only by Init and null until some lookup succeeds; callers check it through
        /// EnsureEventScanLoaded.
        /// </summary>
        internal static GameObject EventScan { get; private set; }

        private const string EventScanBundleName = "eventscan-compressed";
        /// <summary>
        /// Used for the exact-name match in the bundle name scan and in warning text, not for the
        /// direct candidate loads.
        /// </summary>
        private const string EventScanInternalPath = "Assets/EventObjects/EventScan.prefab";
        /// <summary>
        /// The same prefab path in four casings, tried in this order by both the AssetAPI lookup
        /// and the direct bundle loads, so an asset stored under any of these spellings is found.
        /// </summary>
        private static readonly string[] EventScanInternalPathCandidates = new[]
        {
            "Assets/EventObjects/EventScan.prefab",
            "assets/eventobjects/eventscan.prefab",
            "Assets/eventobjects/eventscan.prefab",
            "assets/EventObjects/EventScan.prefab"
        };
        /// <summary>
        /// Set on the first Init call, but the early return below also needs EventScan to be
        /// non-null.
        /// </summary>
        private static bool _initialized;
        private static AssetBundle _eventScanBundle;

        internal static void Init()
        {
            // Returns early only after a successful load, so a call following a failed attempt
            // tries both sources again; EnsureEventScanLoaded relies on this.
            if (_initialized && EventScan != null)
                return;

            _initialized = true;
            // AssetAPI is tried first, and disk bundles are opened only if it finds nothing.
            EventScan = LoadEventScanFromAssetAPI();
            if (EventScan == null)
                EventScan = LoadEventScanBundleFromDisk();

            if (EventScan == null)
                MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan asset was not found in specified bundle '{EventScanBundleName}'. EventScan definitions cannot spawn until this prefab is available.");
            else
                MELDARIARuntime.Log?.LogMessage("MELDARIA EventScan asset loaded.");
        }

        /// <summary>
        /// Returns whether the prefab is available and retries loading if it is not; once loaded it
        /// is cheap, because Init returns at once.
        /// </summary>
        internal static bool EnsureEventScanLoaded()
        {
            Init();
            return EventScan != null;
        }

        private static GameObject LoadEventScanFromAssetAPI()
        {
            // The first candidate that returns a non-null asset wins; an exception for one path is
            // logged and the next path is still tried.
            foreach (string candidatePath in EventScanInternalPathCandidates)
            {
                try
                {
                    GameObject loaded = AssetAPI.GetLoadedAsset<GameObject>(candidatePath);
                    if (loaded != null)
                    {
                        MELDARIARuntime.Log?.LogMessage($"MELDARIA EventScan asset found through GTFO-API AssetAPI path '{candidatePath}' (Legacy-compatible path). ");
                        return loaded;
                    }
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetAPI lookup failed for path '{candidatePath}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            return null;
        }

        private static GameObject LoadEventScanBundleFromDisk()
        {
            // Reuses the bundle kept from an earlier success; if it no longer yields the prefab,
            // the disk probe below runs again.
            if (_eventScanBundle != null)
            {
                GameObject cachedLoaded = TryLoadEventScanFromBundle(_eventScanBundle, "cached disk bundle");
                if (cachedLoaded != null)
                    return cachedLoaded;
            }

            List<string> checkedPaths = new List<string>();
            foreach (string bundlePath in GetEventScanBundlePaths())
            {
                try
                {
                    // Every probed path is recorded, even a missing one, so the final warning
                    // shows everywhere that was searched.
                    checkedPaths.Add(bundlePath);
                    if (!File.Exists(bundlePath))
                        continue;

                    AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                    if (bundle == null)
                    {
                        MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetBundle load returned null: '{bundlePath}'.");
                        continue;
                    }

                    GameObject loaded = TryLoadEventScanFromBundle(bundle, $"disk bundle '{bundlePath}'");
                    if (loaded != null)
                    {
                        // The bundle stays loaded and cached so the next call can try it before
                        // opening files again.
                        _eventScanBundle = bundle;
                        return loaded;
                    }

                    // Reached only when this bundle had no EventScan; Unload(false) frees the
                    // bundle without destroying objects already loaded from it.
                    bundle.Unload(false);
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan specified AssetBundle load failed for '{bundlePath}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            // Reached when every candidate file was missing, failed to open, or lacked the prefab.
            MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetBundle was not found or did not contain any known EventScan prefab path. Primary='{EventScanInternalPath}', Candidates=[{string.Join(", ", EventScanInternalPathCandidates)}], CheckedPaths=[{string.Join("; ", checkedPaths)}]");
            return null;
        }

        /// <summary>
        /// Collects candidate bundle file paths from two fixed folders under the BepInEx plugin
        /// folder and two folders relative to this assembly's location.
        /// </summary>
        private static IEnumerable<string> GetEventScanBundlePaths()
        {
            // Full paths in a case-insensitive set mean the same folder reached two ways is probed
            // once. For example, an assembly in plugins/AldeTor gives the same path as the entry
            // above.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddPath(Path.Combine(BepInEx.Paths.PluginPath, "MELDARIA BrinoDor", "Assets", "AssetBundles", EventScanBundleName), paths);
            AddPath(Path.Combine(BepInEx.Paths.PluginPath, "AldeTor", "Assets", "AssetBundles", EventScanBundleName), paths);

            // If finding the assembly location throws, the two assembly-relative candidates are
            // dropped and the fixed ones are still returned.
            try
            {
                string executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(executingDir))
                {
                    AddPath(Path.Combine(executingDir, "Assets", "AssetBundles", EventScanBundleName), paths);
                    // Covers a layout where the assembly sits one folder below the Assets folder;
                    // AddPath collapses the ".." through GetFullPath.
                    AddPath(Path.Combine(executingDir, "..", "Assets", "AssetBundles", EventScanBundleName), paths);
                }
            }
            catch
            {
            }

            foreach (string path in paths)
                yield return path;
        }

        /// <summary>
        /// Normalises with GetFullPath so relative segments collapse before the set removes
        /// duplicates; blank paths are skipped.
        /// </summary>
        private static void AddPath(string path, HashSet<string> paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
                paths.Add(Path.GetFullPath(path));
        }

        /// <summary>
        /// Tries each candidate path with LoadAsset and an IL2CPP TryCast to GameObject, then falls
        /// back to scanning the bundle's asset names; it returns null instead of throwing.
        /// </summary>
        private static GameObject TryLoadEventScanFromBundle(AssetBundle bundle, string source)
        {
            try
            {
                foreach (string candidatePath in EventScanInternalPathCandidates)
                {
                    var loaded = bundle.LoadAsset(candidatePath)?.TryCast<GameObject>();
                    if (loaded != null)
                    {
                        MELDARIARuntime.Log?.LogMessage($"MELDARIA EventScan asset found in specified {source} path '{candidatePath}' (Legacy-compatible EventScan path).");
                        return loaded;
                    }
                }

                // A nested try so a failure in the name scan gets its own warning, separate from
                // failures of the candidate loads.
                try
                {
                    string[] assetNames = bundle.GetAllAssetNames();
                    // An exact case-insensitive match on the primary path wins first, then any
                    // name ending in "eventscan.prefab"; for example,
                    // "assets/other/eventscan.prefab" is matched only by the second rule.
                    string discovered = assetNames.FirstOrDefault(name => string.Equals(name, EventScanInternalPath, StringComparison.OrdinalIgnoreCase))
                        ?? assetNames.FirstOrDefault(name => name.EndsWith("eventscan.prefab", StringComparison.OrdinalIgnoreCase));

                    if (!string.IsNullOrWhiteSpace(discovered))
                    {
                        var loaded = bundle.LoadAsset(discovered)?.TryCast<GameObject>();
                        if (loaded != null)
                        {
                            MELDARIARuntime.Log?.LogMessage($"MELDARIA EventScan asset found by AssetBundle name scan in {source} path '{discovered}'.");
                            return loaded;
                        }
                    }

                    // Logs at most 32 asset names and adds ", ..." when there are more, so a
                    // 40-asset bundle shows its first 32 names.
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetBundle {source} did not expose an EventScan prefab. AssetNames=[{string.Join(", ", assetNames.Take(32))}{(assetNames.Length > 32 ? ", ..." : string.Empty)}]");
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetBundle name scan failed in {source}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA EventScan AssetBundle prefab load failed in {source} path '{EventScanInternalPath}': {ex.GetType().Name}: {ex.Message}");
            }

            return null;
        }
    }
}
