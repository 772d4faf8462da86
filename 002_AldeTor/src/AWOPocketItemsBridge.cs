/*
 * Reads the tag string stored for a pocket item index in a static dictionary field of another
 * loaded assembly, located by reflection. TryGetPocketItemTag first checks a cache keyed by index
 * that holds results for the current frame only. On a miss it calls TryReadPocketItemTagUncached,
 * which runs Resolve once per process to find the field, then looks up the item and reads its Tag
 * property. Any exception during the read is logged at debug level and reported as not found, so
 * callers only ever see true or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Player;
using UnityEngine;

namespace AldeTor;

internal static class AWOPocketItemsBridge
{
    private static bool _resolved;
    private static FieldInfo? _mapField;
    private static PropertyInfo? _tagProperty;

    /// <summary>
    /// Entries are never removed. A stale entry is replaced the next time its index is requested in
    /// a later frame, and the initial capacity only sets the starting size.
    /// </summary>
    private static readonly Dictionary<int, CachedPocketItemTag> FrameTagCache = new(capacity: 4);

    internal static bool TryGetPocketItemTag(int index, out string tag)
    {
        tag = string.Empty;
        int frame = Time.frameCount;
        // Example: two calls for index 3 in frame 100 reflect once, and the second call returns
        // the cached result. A call in frame 101 reads the map again.
        if (FrameTagCache.TryGetValue(index, out CachedPocketItemTag cached) && cached.Frame == frame)
        {
            tag = cached.Tag;
            return cached.Found;
        }

        bool found = TryReadPocketItemTagUncached(index, out tag);
        // Negative results are cached too, so repeated misses in the same frame do not repeat the
        // reflection work.
        FrameTagCache[index] = new CachedPocketItemTag(frame, tag, found);
        return found;
    }

    private static bool TryReadPocketItemTagUncached(int index, out string tag)
    {
        tag = string.Empty;
        Resolve();
        if (_mapField is null)
        {
            return false;
        }

        try
        {
            // The field is static, so GetValue takes a null target. A value that is not an
            // IDictionary, or a map without this key, counts as not found.
            if (_mapField.GetValue(null) is not IDictionary map || !map.Contains(index))
            {
                return false;
            }

            object? item = map[index];
            if (item is null)
            {
                return false;
            }

            // The property is looked up from the first non-null item's runtime type and reused for
            // later reads. While no property named Tag is found, it stays null and the lookup runs
            // again on each call.
            _tagProperty ??= item.GetType().GetProperty("Tag", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            tag = _tagProperty?.GetValue(item)?.ToString() ?? string.Empty;
            // Empty or whitespace-only text counts as not found, although the out value still
            // holds that text.
            return !string.IsNullOrWhiteSpace(tag);
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2003 could not read AWO PocketItemsMap Index={index}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static void Resolve()
    {
        if (_resolved)
        {
            return;
        }

        // The flag is set before the search, so a failed or empty search is never retried. If
        // _mapField stays null, every later read returns false without reflecting.
        _resolved = true;
        try
        {
            _mapField = FindAwoSetPocketItemEventType()?
                .GetField("PocketItemsMap", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2003 could not resolve AWO SetPocketItemEvent.PocketItemsMap: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static Type? FindAwoSetPocketItemEventType()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string assemblyName = assembly.GetName().Name ?? string.Empty;
            if (!IsAwoAssemblyName(assemblyName))
            {
                continue;
            }

            // With throwOnError set to false, a missing type gives null, and the search moves on
            // to the next assembly.
            Type? type = assembly.GetType("AWO.Modules.WEE.Events.SetPocketItemEvent", throwOnError: false, ignoreCase: false);
            if (type is not null)
            {
                return type;
            }
        }

        return null;
    }

    private static bool IsAwoAssemblyName(string assemblyName)
    {
        // Names are compared case-insensitively. Any assembly whose name contains the longer name
        // also matches.
        return string.Equals(assemblyName, "AdvancedWardenObjective", StringComparison.OrdinalIgnoreCase)
            || string.Equals(assemblyName, "AWO", StringComparison.OrdinalIgnoreCase)
            || assemblyName.IndexOf("AdvancedWardenObjective", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private readonly struct CachedPocketItemTag
    {
        internal readonly int Frame;
        internal readonly string Tag;
        internal readonly bool Found;

        internal CachedPocketItemTag(int frame, string tag, bool found)
        {
            Frame = frame;
            Tag = tag;
            Found = found;
        }
    }
}
