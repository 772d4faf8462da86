/*
 * Keeps an in-memory registry that attaches extra settings, parsed straight from JSON text, to
 * live warden objective events of the MELDARIA_CheckPocketItemCarrierInScope custom type.
 * ScanDiskForDefinitions reads candidate .json files once. Capture is handed a JSON string
 * together with the object deserialized from it. Both paths go through ParseType2003Nodes and
 * RegisterLoose, which drop duplicate definitions by fingerprint and index the rest by a
 * layer/dimension/zone/count key; Capture also binds live event pointers to definitions. TryGet
 * reads these tables, trying a pointer binding first, then a key match, then a lone definition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using GameData;
using ExtraObjectiveSetup.JSON;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Every table is static and nothing here clears it, so registrations build up for the life of the
/// process.
/// </summary>
internal static class MELDARIAType2003SidecarStore
{
    /// <summary>
    /// Maps a live event's native pointer to its definition. Capture fills it, and so does each
    /// successful TryGet, so later lookups for the same event skip the key search.
    /// </summary>
    private static readonly Dictionary<IntPtr, MELDARIAType2003EventData> ByEventPointer = new();
    /// <summary>
    /// The key holds only Layer, DimensionIndex, LocalIndex and Count; its other fields stay false,
    /// empty and zero, so keys built by FromEvent compare equal to it.
    /// </summary>
    private static readonly Dictionary<MELDARIAType2003Signature, List<MELDARIAType2003EventData>> ByLooseSignature = new();
    /// <summary>
    /// Holds every distinct definition in the order it was registered; TryGet uses it only when it
    /// has exactly one entry.
    /// </summary>
    private static readonly List<MELDARIAType2003EventData> LooseFallback = new();
    /// <summary>
    /// A definition met a second time, for example in two files or on both paths, is registered
    /// only once.
    /// </summary>
    private static readonly HashSet<string> RegisteredLooseFingerprints = new(StringComparer.Ordinal);
    private static readonly HashSet<MELDARIAType2003Signature> AmbiguousWarningPrinted = new();

    /// <summary>
    /// Set while DeserializeEvents runs nested Events through EOSJson; Capture returns at once
    /// while it is set, so a deserialization reached from inside that call registers nothing.
    /// </summary>
    private static bool _isDeserializingSidecarEvents;
    /// <summary>
    /// Set before the scan begins, so a scan that throws is not run again.
    /// </summary>
    private static bool _diskScanned;

    /// <summary>
    /// Gets its result in three tiers: the pointer cache, then the key table, then a sole
    /// registered definition. A key hit is cached under the event's pointer. Example: if only one
    /// definition exists, any event gets it, even one in another layer or a null one; the null case
    /// is not cached.
    /// </summary>
    internal static bool TryGet(WardenObjectiveEventData eventData, out MELDARIAType2003EventData data)
    {
        if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data))
            return true;

        if (eventData != null)
        {
            MELDARIAType2003Signature signature = MELDARIAType2003Signature.FromEvent(eventData);
            if (ByLooseSignature.TryGetValue(signature, out List<MELDARIAType2003EventData> matches) && matches.Count > 0)
            {
                // When several definitions share a key, the one RegisterLoose saw first wins.
                data = matches[0];
                if (matches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2003 sidecar fallback matched {matches.Count} definitions with the same vanilla signature. Using the first match. Add explicit Layer/DimensionIndex/LocalIndex/Count or make signatures unique if this is not intended.");

                ByEventPointer[eventData.Pointer] = data;
                return true;
            }
        }

        if (LooseFallback.Count == 1)
        {
            data = LooseFallback[0];
            if (eventData != null) ByEventPointer[eventData.Pointer] = data;
            return true;
        }

        data = null;
        return false;
    }

    /// <summary>
    /// Registers definitions only and binds no pointers. A file that can't be read is skipped. An
    /// exception from the enumeration itself ends the scan with a warning, and anything registered
    /// up to then is kept.
    /// </summary>
    internal static void ScanDiskForDefinitions()
    {
        if (_diskScanned)
        {
            return;
        }

        _diskScanned = true;

        int filesScanned = 0;
        int filesWithType2003 = 0;
        int definitions = 0;

        try
        {
            foreach (string path in EnumerateCandidateJsonFiles())
            {
                filesScanned++;

                string text;
                try
                {
                    text = File.ReadAllText(path);
                }
                catch
                {
                    continue;
                }

                // Fast filter before full JSON parsing.
                if (text.IndexOf("TargetItemIndex", StringComparison.OrdinalIgnoreCase) < 0
                    || (text.IndexOf("2003", StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf("MELDARIA_CheckPocketItemCarrierInScope", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }

                // The text check only looks for substrings, so a file can pass it and still yield
                // nothing; parse errors are logged inside ParseType2003Nodes rather than thrown.
                List<MELDARIAType2003EventData> parsed = ParseType2003Nodes(text);
                if (parsed.Count == 0)
                {
                    continue;
                }

                filesWithType2003++;
                // This count includes definitions that RegisterLoose then drops as duplicates.
                definitions += parsed.Count;
                RegisterLoose(parsed);
            }
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2003 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
        }

        if (definitions > 0)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA Type 2003 disk sidecar scan complete. FilesScanned={filesScanned}, FilesWithType2003={filesWithType2003}, Definitions={definitions}.");
        }
        else
        {
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2003 disk sidecar scan complete. FilesScanned={filesScanned}, Definitions=0.");
        }
    }

    /// <summary>
    /// Yields files lazily from up to three roots, deduplicated by full path ignoring case. A blank
    /// or missing root is dropped, and a root whose enumeration can't start is skipped. Errors
    /// raised later, while files are being iterated, are not caught here and reach the caller.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateJsonFiles()
    {
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);

        void AddRoot(string root)
        {
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                roots.Add(Path.GetFullPath(root));
        }

        try { AddRoot(Paths.PluginPath); } catch { }
        try { AddRoot(Path.Combine(Paths.GameRootPath, "BepInEx", "GameData")); } catch { }
        try { AddRoot(Path.Combine(Paths.GameRootPath, "BepInEx", "Custom")); } catch { }

        foreach (string root in roots)
        {
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories);
            }
            catch
            {
                continue;
            }

            foreach (string file in files)
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// The key ignores the Has* flags, and an absent Layer reads as 0. Example: a definition giving
    /// only Count 2 gets the key (0, 0, 0, 2) and matches live events in layer 0, dimension 0, zone
    /// 0 with Count 2.
    /// </summary>
    private static void RegisterLoose(IEnumerable<MELDARIAType2003EventData> parsed)
    {
        foreach (MELDARIAType2003EventData data in parsed)
        {
            string fingerprint = GetLooseFingerprint(data);
            if (!RegisteredLooseFingerprints.Add(fingerprint))
                continue;

            MELDARIAType2003Signature looseKey = new(
                (int)data.Layer,
                (int)data.DimensionIndex,
                (int)data.LocalIndex,
                data.Count,
                false,
                string.Empty,
                Vector3.zero);

            if (!ByLooseSignature.TryGetValue(looseKey, out List<MELDARIAType2003EventData> collisionMatches))
            {
                collisionMatches = new List<MELDARIAType2003EventData>(1);
                ByLooseSignature[looseKey] = collisionMatches;
            }

            collisionMatches.Add(data);
            LooseFallback.Add(data);
        }
    }

    /// <summary>
    /// Folds the definition's fields, and each nested event's type, placement, count, intel and
    /// filter, into a 32-bit hash written as eight hex digits. HashCode is seeded per process, so
    /// fingerprints only compare within one run.
    /// </summary>
    private static string GetLooseFingerprint(MELDARIAType2003EventData data)
    {
        HashCode hash = new();
        hash.Add(data.TargetItemIndex);
        hash.Add(data.RequireAnyCarrier);
        hash.Add(data.HasLayer);
        hash.Add(data.HasDimensionIndex);
        hash.Add(data.HasLocalIndex);
        hash.Add(data.HasCount);
        hash.Add((int)data.Layer);
        hash.Add((int)data.DimensionIndex);
        hash.Add((int)data.LocalIndex);
        hash.Add(data.Count);
        hash.Add(data.Events.Count);

        foreach (WardenObjectiveEventData e in data.Events)
        {
            hash.Add((int)e.Type);
            hash.Add((int)e.Layer);
            hash.Add((int)e.DimensionIndex);
            hash.Add((int)e.LocalIndex);
            hash.Add(e.Count);
            hash.Add((string)e.WardenIntel, StringComparer.Ordinal);
            hash.Add(e.WorldEventObjectFilter, StringComparer.Ordinal);
        }

        return hash.ToHashCode().ToString("X8");
    }

    /// <summary>
    /// Example: definitions A and B have key K1 and C has K2; live events e1, e2 and e3 have K1 and
    /// e4 has K3. Then e1 gets A, e2 gets B, e3 gets the leftover C, and e4 gets nothing. Each
    /// binding replaces any earlier one for the same pointer.
    /// </summary>
    internal static void Capture(string json, object result)
    {
        if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || result == null)
        {
            return;
        }

        List<MELDARIAType2003EventData> parsed = ParseType2003Nodes(json);
        if (parsed.Count == 0)
        {
            return;
        }

        RegisterLoose(parsed);

        List<WardenObjectiveEventData> liveEvents = new();
        HashSet<object> visited = new(ReferenceEqualityComparer.Instance);
        CollectEvents(result, liveEvents, visited, 0);

        if (liveEvents.Count == 0)
        {
            return;
        }

        Dictionary<MELDARIAType2003Signature, Queue<MELDARIAType2003EventData>> queues = new();
        foreach (MELDARIAType2003EventData data in parsed)
        {
            MELDARIAType2003Signature key = new(
                (int)data.Layer,
                (int)data.DimensionIndex,
                (int)data.LocalIndex,
                data.Count,
                false,
                string.Empty,
                Vector3.zero);

            if (!queues.TryGetValue(key, out Queue<MELDARIAType2003EventData> queue))
            {
                queue = new Queue<MELDARIAType2003EventData>();
                queues[key] = queue;
            }
            queue.Enqueue(data);
        }

        // Events with no keyed match wait until every keyed match is bound.
        List<WardenObjectiveEventData> unmatched = new();

        foreach (WardenObjectiveEventData e in liveEvents)
        {
            if ((int)e.Type != (int)MELDARIACustomEventType.MELDARIA_CheckPocketItemCarrierInScope)
            {
                continue;
            }

            MELDARIAType2003EventData data = null;
            MELDARIAType2003Signature signature = MELDARIAType2003Signature.FromEvent(e);
            // Within a key, the n-th live event in the reflection walk's order takes the n-th
            // definition in JSON order. Once that queue is empty, later events with the key wait
            // for leftovers.
            if (queues.TryGetValue(signature, out Queue<MELDARIAType2003EventData> queue) && queue.Count > 0)
            {
                data = queue.Dequeue();
            }
            else
            {
                unmatched.Add(e);
            }

            if (data != null)
            {
                ByEventPointer[e.Pointer] = data;
            }
        }

        // They take, in document order, the definitions that no keyed match took.
        Queue<MELDARIAType2003EventData> fallback = new(parsed.Where(left => queues.Values.Any(keyed => keyed.Contains(left))));
        // Events beyond the number of leftovers stay unbound and depend on TryGet's fallbacks.
        foreach (WardenObjectiveEventData e in unmatched)
        {
            if (fallback.Count > 0)
            {
                ByEventPointer[e.Pointer] = fallback.Dequeue();
            }
        }
    }

    /// <summary>
    /// Parses leniently: property names ignore case, and trailing commas and comments are allowed.
    /// Any failure is logged and gives an empty list.
    /// </summary>
    private static List<MELDARIAType2003EventData> ParseType2003Nodes(string json)
    {
        List<MELDARIAType2003EventData> results = new();

        try
        {
            JsonNode root = JsonNode.Parse(
                json,
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });

            if (root != null)
            {
                TraverseJson(root, results);
            }
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2003 sidecar JSON parse skipped: {ex.GetType().Name}: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// Searches depth first in document order. A matching object is recorded and still searched, so
    /// a match nested in another's Events becomes a definition of its own.
    /// </summary>
    private static void TraverseJson(JsonNode node, List<MELDARIAType2003EventData> output)
    {
        if (node is JsonObject obj)
        {
            if (IsType2003Object(obj))
            {
                output.Add(ParseEventData(obj));
            }

            foreach (KeyValuePair<string, JsonNode> kvp in obj)
            {
                if (kvp.Value != null)
                {
                    TraverseJson(kvp.Value, output);
                }
            }
            return;
        }

        if (node is JsonArray arr)
        {
            foreach (JsonNode child in arr)
            {
                if (child != null)
                {
                    TraverseJson(child, output);
                }
            }
        }
    }

    /// <summary>
    /// Accepts an integer equal to the custom enum value, or the string "2003" or the enum name,
    /// ignoring case. Any other form, such as a number with a fraction, is not a match.
    /// </summary>
    private static bool IsType2003Object(JsonObject obj)
    {
        if (!obj.TryGetPropertyValue("Type", out JsonNode typeNode) || typeNode == null)
        {
            return false;
        }

        try
        {
            if (typeNode is JsonValue jv)
            {
                if (jv.TryGetValue<int>(out int i))
                    return i == (int)MELDARIACustomEventType.MELDARIA_CheckPocketItemCarrierInScope;

                if (jv.TryGetValue<string>(out string s))
                    return string.Equals(s, "2003", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s, "MELDARIA_CheckPocketItemCarrierInScope", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Missing fields fall back to TargetItemIndex 0, RequireAnyCarrier true and zero placement;
    /// the Has* flags only record whether each key was present. Layer passes through a byte cast,
    /// so 257 becomes 1.
    /// </summary>
    private static MELDARIAType2003EventData ParseEventData(JsonObject obj)
    {
        MELDARIAType2003EventData data = new MELDARIAType2003EventData
        {
            TargetItemIndex = ReadInt(obj, "TargetItemIndex", 0),
            RequireAnyCarrier = ReadBool(obj, "RequireAnyCarrier", true),
            HasLayer = obj.ContainsKey("Layer"),
            HasDimensionIndex = obj.ContainsKey("DimensionIndex"),
            HasLocalIndex = obj.ContainsKey("LocalIndex"),
            HasCount = obj.ContainsKey("Count"),
            Layer = (LG_LayerType)(byte)ReadInt(obj, "Layer", 0),
            DimensionIndex = (eDimensionIndex)ReadInt(obj, "DimensionIndex", 0),
            LocalIndex = (eLocalZoneIndex)ReadInt(obj, "LocalIndex", 0),
            Count = ReadInt(obj, "Count", 0)
        };

        if (obj.TryGetPropertyValue("Events", out JsonNode eventsNode) && eventsNode is JsonArray eventsArray)
        {
            data.Events = DeserializeEvents(eventsArray.ToJsonString());
        }

        return data;
    }

    /// <summary>
    /// The flag is cleared in finally even on failure; an exception or a null result gives an empty
    /// list.
    /// </summary>
    private static List<WardenObjectiveEventData> DeserializeEvents(string json)
    {
        try
        {
            _isDeserializingSidecarEvents = true;
            return EOSJson.Deserialize<List<WardenObjectiveEventData>>(json) ?? new List<WardenObjectiveEventData>();
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2003 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
            return new List<WardenObjectiveEventData>();
        }
        finally
        {
            _isDeserializingSidecarEvents = false;
        }
    }

    /// <summary>
    /// Stops past depth 12, visits each reference object once by identity, skips strings, and does
    /// not search inside a found event. Collections are enumerated up to their 20,001st child.
    /// Other objects are followed through their fields and readable non-indexed properties,
    /// skipping pointer, primitive and enum types; getters that throw are ignored.
    /// </summary>
    private static void CollectEvents(object obj, List<WardenObjectiveEventData> output, HashSet<object> visited, int depth)
    {
        if (depth > 12 || obj == null || obj is string)
        {
            return;
        }

        Type type = obj.GetType();
        if (!type.IsValueType)
        {
            if (!visited.Add(obj))
            {
                return;
            }
        }

        if (obj is WardenObjectiveEventData direct)
        {
            if ((int)direct.Type == (int)MELDARIACustomEventType.MELDARIA_CheckPocketItemCarrierInScope)
            {
                output.Add(direct);
            }
            return;
        }

        if (obj is IEnumerable enumerable)
        {
            int count = 0;
            foreach (object child in enumerable)
            {
                if (child != null)
                {
                    CollectEvents(child, output, visited, depth + 1);
                }

                if (++count > 20000)
                {
                    break;
                }
            }
            return;
        }

        // Types from these namespaces are not expanded field by field; their collections were
        // already handled above as IEnumerable.
        if (type.Namespace != null && (type.Namespace.StartsWith("System", StringComparison.Ordinal) || type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)))
        {
            return;
        }

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        foreach (FieldInfo field in type.GetFields(flags))
        {
            if (field.FieldType.IsPointer || field.FieldType.IsPrimitive || field.FieldType.IsEnum)
            {
                continue;
            }

            try
            {
                object value = field.GetValue(obj);
                if (value != null)
                {
                    CollectEvents(value, output, visited, depth + 1);
                }
            }
            catch
            {
            }
        }

        foreach (PropertyInfo prop in type.GetProperties(flags))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length != 0 || prop.PropertyType.IsPointer || prop.PropertyType.IsPrimitive || prop.PropertyType.IsEnum)
            {
                continue;
            }

            try
            {
                object value = prop.GetValue(obj);
                if (value != null)
                {
                    CollectEvents(value, output, visited, depth + 1);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Accepts an integer, a numeric string, or a name from LG_LayerType, eDimensionIndex or
    /// eLocalZoneIndex, tried in that order whatever the field. Anything else, including a
    /// fractional number, gives the fallback.
    /// </summary>
    private static int ReadInt(JsonObject node, string name, int fallback)
    {
        if (!node.TryGetPropertyValue(name, out JsonNode value) || value == null) return fallback;

        try
        {
            if (value is JsonValue jv)
            {
                if (jv.TryGetValue<int>(out int i)) return i;
                if (jv.TryGetValue<string>(out string s))
                {
                    if (int.TryParse(s, out i)) return i;
                    if (Enum.TryParse(s, true, out LG_LayerType lt)) return (int)lt;
                    if (Enum.TryParse(s, true, out eDimensionIndex di)) return (int)di;
                    if (Enum.TryParse(s, true, out eLocalZoneIndex lz)) return (int)lz;
                }
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static bool ReadBool(JsonObject node, string name, bool fallback)
    {
        if (!node.TryGetPropertyValue(name, out JsonNode value) || value == null) return fallback;

        try
        {
            if (value is JsonValue jv)
            {
                if (jv.TryGetValue<bool>(out bool b)) return b;
                if (jv.TryGetValue<string>(out string s) && bool.TryParse(s, out bool parsed)) return parsed;
            }
        }
        catch
        {
        }

        return fallback;
    }
}
