/*
 * Adds living players to a numbered all-down event group, with a list of nested events that the
 * game's own event object cannot hold. Definitions are parsed from raw JSON, either as text passes
 * through Capture or once from .json files on disk via ScanDiskForDefinitions. They are then bound
 * to the runtime WardenObjectiveEventData objects by native pointer, by a quantized signature of
 * Count, Enabled, FogTransitionDuration and Position, or by a single-definition fallback. All of
 * this lives in static dictionaries that the shown code never clears. If no definition is found
 * when AddPlayersToAllDownEventGroup runs, it uses the event's own fields with no nested events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BepInEx.Core.Logging.Interpolation;
using ExtraObjectiveSetup.JSON;
using GameData;
using Il2CppInterop.Runtime.Injection;
using LevelGeneration;
using Player;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Parsed form of one Type 2005 JSON object. The Has* flags record whether the key was present at
/// all, so ResolvePlayers can tell a written zero from a missing value.
/// </summary>
internal sealed class MELDARIAType2005EventData
{
    internal bool Enabled { get; set; } = true;
    internal List<WardenObjectiveEventData> Events { get; set; } = new();
    internal int Count { get; set; }
    internal bool HasEnabled { get; set; }
    internal Vector3 Position { get; set; }
    internal bool HasPosition { get; set; }
    internal float FogTransitionDuration { get; set; }
    internal bool HasFogTransitionDuration { get; set; }
}

/// <summary>
/// Equality key built only from the fields a runtime event also exposes, so a parsed definition can
/// be matched to its native event. Every float is stored as a rounded int in thousandths, so tiny
/// float differences between parsing paths still compare equal.
/// </summary>
internal readonly struct MELDARIAType2005Signature : IEquatable<MELDARIAType2005Signature>
{
    private readonly int _count;
    private readonly bool _enabled;
    private readonly int _radius1000;
    private readonly int _x1000;
    private readonly int _y1000;
    private readonly int _z1000;

    internal MELDARIAType2005Signature(int count, bool enabled, float radius, Vector3 position)
    {
        _count = count;
        _enabled = enabled;
        // FogTransitionDuration is passed in as the radius. For example, 2.5 and 2.5004 both
        // become 2500, while 2.501 becomes 2501 and forms a different signature.
        _radius1000 = Quantize(radius);
        _x1000 = Quantize(position.x);
        _y1000 = Quantize(position.y);
        _z1000 = Quantize(position.z);
    }

    internal static MELDARIAType2005Signature FromEvent(WardenObjectiveEventData e) => new MELDARIAType2005Signature(e.Count, e.Enabled, e.FogTransitionDuration, e.Position);

    public bool Equals(MELDARIAType2005Signature other) => _count == other._count && _enabled == other._enabled && _radius1000 == other._radius1000 && _x1000 == other._x1000 && _y1000 == other._y1000 && _z1000 == other._z1000;
    public override bool Equals(object? obj) => obj is MELDARIAType2005Signature s && Equals(s);
    public override int GetHashCode() => HashCode.Combine(_count, _enabled, _radius1000, _x1000, _y1000, _z1000);

    /// <summary>
    /// NaN and both infinities collapse to 0, so they share a signature with a literal 0. Any other
    /// value is scaled by 1000 and rounded to the nearest int.
    /// </summary>
    private static int Quantize(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0;
        }

        return (int)Math.Round(value * 1000f);
    }
}

/// <summary>
/// Runtime sidecar store for unsupported nested JSON fields on Type 2005.
/// Definitions are read from the raw JSON and matched to the Il2Cpp Type 2005 event objects
/// by native pointer or, failing that, by their Il2Cpp-visible fields.
/// </summary>
internal static class MELDARIAType2005SidecarStore
{
    /// <summary>
    /// Cache from native event pointer to definition. It is filled by Capture and by TryGet's
    /// fallbacks, so later lookups for the same object skip signature matching.
    /// </summary>
    private static readonly Dictionary<nint, MELDARIAType2005EventData> ByEventPointer = new();
    /// <summary>
    /// Buckets of definitions by signature, in registration order; TryGet uses the first entry of a
    /// bucket.
    /// </summary>
    private static readonly Dictionary<MELDARIAType2005Signature, List<MELDARIAType2005EventData>> ByLooseSignature = new();
    /// <summary>
    /// Every registered definition. It is used only when exactly one exists, so a lone definition
    /// can serve an event whose fields match nothing.
    /// </summary>
    private static readonly List<MELDARIAType2005EventData> LooseFallback = new();
    /// <summary>
    /// Fingerprints already registered, so the same definition found both on disk and in captured
    /// text is added only once.
    /// </summary>
    private static readonly HashSet<string> RegisteredLooseFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// Signatures already warned about, so each ambiguity is logged once rather than on every
    /// lookup.
    /// </summary>
    private static readonly HashSet<MELDARIAType2005Signature> AmbiguousWarningPrinted = new();
    /// <summary>
    /// True only while DeserializeEvents runs; Capture checks it.
    /// </summary>
    private static bool _isDeserializingSidecarEvents;
    /// <summary>
    /// Set before the scan starts, so a scan that throws is not retried.
    /// </summary>
    private static bool _diskScanned;

    /// <summary>
    /// Lookup order is exact pointer, then signature bucket, then the single-definition fallback.
    /// The last two store the result under the pointer, so the next call hits the cache. A null
    /// eventData can only succeed through the single-definition fallback and is never cached.
    /// </summary>
    internal static bool TryGet(WardenObjectiveEventData eventData, out MELDARIAType2005EventData data)
    {
        if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data!))
        {
            return true;
        }

        if (eventData != null)
        {
            MELDARIAType2005Signature signature = MELDARIAType2005Signature.FromEvent(eventData);
            if (ByLooseSignature.TryGetValue(signature, out List<MELDARIAType2005EventData>? matches) && matches.Count > 0)
            {
                data = matches[0];
                // Add returns false for a signature that has already warned, which keeps this to
                // one warning per signature.
                if (matches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
                {
                    MELDARIARuntime.Log?.LogWarning("MELDARIA Type 2005 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
                }

                // Remember the association for this exact native pointer after the first fallback.
                ByEventPointer[eventData.Pointer] = data;
                return true;
            }
        }

        // With two or more registered definitions and no signature match, the code returns false
        // instead of guessing.
        if (LooseFallback.Count == 1)
        {
            data = LooseFallback[0];
            if (eventData != null)
            {
                ByEventPointer[eventData.Pointer] = data;
            }
            return true;
        }

        data = null!;
        return false;
    }

    /// <summary>
    /// Runs at most once per process. It walks candidate files, keeps only those yielding at least
    /// one definition, and registers them through the same deduplicating path as Capture.
    /// </summary>
    internal static void ScanDiskForDefinitions()
    {
        if (_diskScanned)
        {
            return;
        }
        _diskScanned = true;

        int filesScanned = 0;
        int filesWithType = 0;
        int definitions = 0;

        try
        {
            foreach (string file in EnumerateCandidateJsonFiles())
            {
                // Counts every enumerated file, including ones later skipped, for the summary log.
                filesScanned++;
                string text;
                try
                {
                    text = File.ReadAllText(file);
                }
                catch
                {
                    // Unreadable files are skipped without a log entry.
                    continue;
                }

                // Cheap text prefilter. Only files containing "2005" or the event name somewhere are parsed.
                if (text.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf("MELDARIA_AddPlayersToAllDownEventGroup", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Text that passes the prefilter but holds no object whose Type matches is dropped
                // here.
                List<MELDARIAType2005EventData> parsed = ParseType2005Nodes(text);
                if (parsed.Count == 0)
                {
                    continue;
                }

                filesWithType++;
                definitions += parsed.Count;
                RegisterLoose(parsed);
            }
        }
        catch (Exception ex)
        {
            // An exception escaping enumeration ends the scan, but definitions registered before
            // it stay in place.
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2005 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
        }

        // The summary goes to the message log only when something was found; otherwise it goes to
        // debug.
        if (definitions > 0)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA Type 2005 disk sidecar scan complete. FilesScanned={filesScanned}, FilesWithType2005={filesWithType}, Definitions={definitions}.");
        }
        else
        {
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 disk sidecar scan complete. FilesScanned={filesScanned}, Definitions=0.");
        }
    }

    /// <summary>
    /// Returns at once while DeserializeEvents is running, so the nested Events lists parsed out of
    /// a definition are not captured as definitions themselves. Text with neither "2005" nor the
    /// event name anywhere is skipped before any parsing.
    /// </summary>
    internal static void Capture(string json, object? result)
    {
        if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || (json.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0 && json.IndexOf("MELDARIA_AddPlayersToAllDownEventGroup", StringComparison.OrdinalIgnoreCase) < 0))
        {
            return;
        }

        // Definitions are registered loosely before any binding. TryGet can then still find them
        // by signature even when result is null or holds no event objects.
        List<MELDARIAType2005EventData> parsed = ParseType2005Nodes(json);
        if (parsed.Count == 0)
        {
            return;
        }

        RegisterLoose(parsed);
        if (result == null)
        {
            return;
        }

        List<WardenObjectiveEventData> actualEvents = new();
        // Walks the deserialized object graph to find the live event objects this JSON produced.
        // Only their pointers can be bound exactly.
        CollectEvents(result, actualEvents, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
        if (actualEvents.Count == 0)
        {
            return;
        }

        // Queues keep document order per signature, so duplicates bind one-to-one. For example,
        // two identical definitions and two matching events give event 1 to definition 1 and event
        // 2 to definition 2.
        Dictionary<MELDARIAType2005Signature, Queue<MELDARIAType2005EventData>> bySignature = new();
        foreach (MELDARIAType2005EventData data in parsed)
        {
            MELDARIAType2005Signature signature = new MELDARIAType2005Signature(data.Count, data.Enabled, data.FogTransitionDuration, data.Position);
            if (!bySignature.TryGetValue(signature, out Queue<MELDARIAType2005EventData>? queue))
            {
                queue = new Queue<MELDARIAType2005EventData>();
                bySignature[signature] = queue;
            }
            queue.Enqueue(data);
        }

        // Events whose signature matched nothing in this JSON wait until every exact match is bound.
        List<WardenObjectiveEventData> unmatched = new();

        foreach (WardenObjectiveEventData actual in actualEvents)
        {
            // Non-2005 events in the same graph are ignored and never reach either binding pass.
            if ((int)actual.Type != 2005)
            {
                continue;
            }

            MELDARIAType2005EventData? data = null;
            MELDARIAType2005Signature actualSignature = MELDARIAType2005Signature.FromEvent(actual);
            if (bySignature.TryGetValue(actualSignature, out Queue<MELDARIAType2005EventData>? exact) && exact.Count > 0)
            {
                data = exact.Dequeue();
            }
            else
            {
                unmatched.Add(actual);
            }

            if (data != null)
            {
                // Exact binding overwrites any earlier pointer entry, including one cached by
                // TryGet.
                ByEventPointer[actual.Pointer] = data;
            }
        }

        // They take, in document order, the definitions that no exact match took.
        Queue<MELDARIAType2005EventData> fallback = new(parsed.Where(left => bySignature.Values.Any(queue => queue.Contains(left))));
        // An unmatched event takes a leftover definition even if their signatures differ. For
        // example, one unmatched event whose Count differs from a definition no event matched gets
        // that definition. Events left over once the queue is empty stay unbound here and depend
        // on TryGet later.
        foreach (WardenObjectiveEventData actual in unmatched)
        {
            if (fallback.Count > 0)
            {
                ByEventPointer[actual.Pointer] = fallback.Dequeue();
            }
        }
    }

    /// <summary>
    /// A definition whose fingerprint is already known is skipped entirely, so it appears at most
    /// once in ByLooseSignature and LooseFallback.
    /// </summary>
    private static void RegisterLoose(IEnumerable<MELDARIAType2005EventData> parsed)
    {
        foreach (MELDARIAType2005EventData data in parsed)
        {
            string fingerprint = GetLooseFingerprint(data);
            if (!RegisteredLooseFingerprints.Add(fingerprint))
            {
                continue;
            }

            MELDARIAType2005Signature signature = new MELDARIAType2005Signature(data.Count, data.Enabled, data.FogTransitionDuration, data.Position);
            if (!ByLooseSignature.TryGetValue(signature, out List<MELDARIAType2005EventData>? bucket))
            {
                bucket = new List<MELDARIAType2005EventData>(1);
                ByLooseSignature[signature] = bucket;
            }
            bucket.Add(data);
            LooseFallback.Add(data);
        }
    }

    /// <summary>
    /// Joins the top-level values, the child count and a rolling 17/31 hash over selected fields of
    /// each child event. Two definitions with equal signatures but different nested events
    /// therefore stay distinct.
    /// </summary>
    private static string GetLooseFingerprint(MELDARIAType2005EventData data)
    {
        int hash = 17;
        foreach (WardenObjectiveEventData child in data.Events)
        {
            hash = hash * 31 + (int)child.Type;
            hash = hash * 31 + child.Count;
            hash = hash * 31 + child.LocalIndex.GetHashCode();
            hash = hash * 31 + child.Layer.GetHashCode();
            hash = hash * 31 + child.DimensionIndex.GetHashCode();
            hash = hash * 31 + child.Position.GetHashCode();
            hash = hash * 31 + child.FogTransitionDuration.GetHashCode();
        }
        return string.Join("|", data.Count, data.Enabled, data.FogTransitionDuration, data.Position.x, data.Position.y, data.Position.z, data.Events.Count, hash);
    }

    /// <summary>
    /// Searches the plugin folder and the GameData and Custom folders under the BepInEx root,
    /// recursively. Roots are compared by full path without regard to case, so the same folder
    /// given twice is searched once; missing folders are left out.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateJsonFiles()
    {
        HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
        AddRoot(BepInEx.Paths.PluginPath);
        AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "GameData"));
        AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "Custom"));

        foreach (string root in roots)
        {
            string[] files;
            try
            {
                // The listing is completed inside the try because C# forbids yield inside a try
                // that has a catch. A folder that fails to enumerate is skipped as a whole.
                files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToArray();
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

        void AddRoot(string root)
        {
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
            {
                roots.Add(Path.GetFullPath(root));
            }
        }
    }

    private static List<MELDARIAType2005EventData> ParseType2005Nodes(string json)
    {
        List<MELDARIAType2005EventData> results = new();
        try
        {
            // Keys match in any case, and trailing commas and comments are accepted.
            var options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
            JsonNode? root = JsonNode.Parse(
                json,
                options,
                new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                });
            if (root != null)
            {
                TraverseJson(root, results);
            }
        }
        catch
        {
            // JSON that cannot be parsed yields no definitions.
        }
        return results;
    }

    /// <summary>
    /// Depth-first and in document order. The walk continues into a matched object, so a Type 2005
    /// object nested in another definition's Events is also collected as its own definition.
    /// </summary>
    private static void TraverseJson(JsonNode node, List<MELDARIAType2005EventData> output)
    {
        if (node is JsonObject obj)
        {
            if (IsType2005Object(obj))
            {
                output.Add(ParseEventData(obj));
            }

            foreach (var kvp in obj)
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
            foreach (var child in arr)
            {
                if (child != null)
                {
                    TraverseJson(child, output);
                }
            }
        }
    }

    /// <summary>
    /// Accepts Type as the number 2005, or as the string "2005" or the event name in any case.
    /// Anything else, including a missing or null Type, does not match.
    /// </summary>
    private static bool IsType2005Object(JsonObject obj)
    {
        if (!obj.TryGetPropertyValue("Type", out JsonNode? typeNode) || typeNode == null)
        {
            return false;
        }

        if (typeNode is JsonValue value)
        {
            if (value.TryGetValue(out int number))
            {
                return number == 2005;
            }
            if (value.TryGetValue(out string? text))
            {
                return string.Equals(text, "2005", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "MELDARIA_AddPlayersToAllDownEventGroup", StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>
    /// Missing or unparseable values fall back to Count 0, Enabled true, Position zero and radius
    /// 0. The Has* flags still report whether the key existed, even when its value could not be
    /// read.
    /// </summary>
    private static MELDARIAType2005EventData ParseEventData(JsonObject obj)
    {
        MELDARIAType2005EventData result = new()
        {
            Count = ReadInt(obj, "Count", 0),
            HasEnabled = obj.ContainsKey("Enabled"),
            Enabled = ReadBool(obj, "Enabled", true),
            HasPosition = obj.ContainsKey("Position"),
            Position = ReadVector3(obj.TryGetPropertyValue("Position", out JsonNode? positionNode) ? positionNode : null),
            HasFogTransitionDuration = obj.ContainsKey("FogTransitionDuration"),
            FogTransitionDuration = ReadFloat(obj, "FogTransitionDuration", 0f)
        };

        if (obj.TryGetPropertyValue("Events", out JsonNode? eventsNode) && eventsNode != null)
        {
            // The Events node is turned back into text and run through EOSJson, so the children
            // become real event objects of the game's type.
            result.Events = DeserializeEvents(eventsNode.ToJsonString());
        }

        return result;
    }

    /// <summary>
    /// Any failure yields an empty list with a warning, so a bad nested list never drops the
    /// definition itself. The finally block clears the flag on both paths, so an exception cannot
    /// leave Capture switched off.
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
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2005 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
            return new List<WardenObjectiveEventData>();
        }
        finally
        {
            _isDeserializingSidecarEvents = false;
        }
    }

    /// <summary>
    /// Reflection walk over the result graph. Cycles are cut by reference identity and recursion
    /// stops past depth 12. An event object is collected but not entered, so events nested inside
    /// it are not found here.
    /// </summary>
    private static void CollectEvents(object? obj, List<WardenObjectiveEventData> output, HashSet<object> visited, int depth)
    {
        if (obj == null || depth > 12 || !visited.Add(obj))
        {
            return;
        }

        if (obj is WardenObjectiveEventData eventData)
        {
            output.Add(eventData);
            return;
        }

        // Strings are enumerable but are excluded so their characters are not walked.
        if (obj is System.Collections.IEnumerable enumerable && obj is not string)
        {
            foreach (object? child in enumerable)
            {
                CollectEvents(child, output, visited, depth + 1);
            }
            return;
        }

        Type type = obj.GetType();
        if (type.IsPrimitive || type.IsEnum || type == typeof(string))
        {
            return;
        }

        foreach (var p in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            // Indexers need arguments and cannot be read with GetValue.
            if (p.GetIndexParameters().Length != 0)
            {
                continue;
            }
            try
            {
                // A getter that throws is skipped silently, so one bad member does not end the
                // walk.
                object? child = p.GetValue(obj);
                CollectEvents(child, output, visited, depth + 1);
            }
            catch
            {
            }
        }

        foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            try
            {
                object? child = f.GetValue(obj);
                CollectEvents(child, output, visited, depth + 1);
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// Takes a JSON number or a numeric string; for example, "3" gives 3, while 3.5 or "3.5" gives
    /// the fallback.
    /// </summary>
    private static int ReadInt(JsonObject node, string name, int fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out JsonNode? valueNode) && valueNode is JsonValue value)
            {
                if (value.TryGetValue(out int i)) return i;
                if (value.TryGetValue(out string? s) && int.TryParse(s, out i)) return i;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Tries float, then double narrowed to float, then a string parsed with the invariant culture,
    /// so "1.5" reads as 1.5 under any system locale.
    /// </summary>
    private static float ReadFloat(JsonObject node, string name, float fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out JsonNode? valueNode) && valueNode is JsonValue value)
            {
                if (value.TryGetValue(out float f)) return f;
                if (value.TryGetValue(out double d)) return (float)d;
                if (value.TryGetValue(out string? s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) return f;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// bool.TryParse ignores case, so "True" and "false" strings work; other text gives the
    /// fallback.
    /// </summary>
    private static bool ReadBool(JsonObject node, string name, bool fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out JsonNode? valueNode) && valueNode is JsonValue value)
            {
                if (value.TryGetValue(out bool b)) return b;
                if (value.TryGetValue(out string? s) && bool.TryParse(s, out b)) return b;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Missing components read as 0, and a Position that is not a JSON object gives Vector3.zero.
    /// </summary>
    private static Vector3 ReadVector3(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return Vector3.zero;
        }

        return new Vector3(
            ReadFloat(obj, "x", 0f),
            ReadFloat(obj, "y", 0f),
            ReadFloat(obj, "z", 0f));
    }
}

internal static class MELDARIAAllDownEventGroupEvents
{
    /// <summary>
    /// Continues only when EnsureHostExecution returns true for this event type and data.
    /// </summary>
    internal static void AddPlayersToAllDownEventGroup(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_AddPlayersToAllDownEventGroup, eventData))
        {
            return;
        }

        // Without a sidecar definition there are no nested events. HasPosition is forced true so
        // the event's own position is the center, and a radius is marked present only when it is
        // positive.
        if (!MELDARIAType2005SidecarStore.TryGet(eventData, out MELDARIAType2005EventData data))
        {
            data = new MELDARIAType2005EventData
            {
                Count = eventData.Count,
                Enabled = eventData.Enabled,
                Position = eventData.Position,
                HasPosition = true,
                FogTransitionDuration = eventData.FogTransitionDuration,
                HasFogTransitionDuration = eventData.FogTransitionDuration > 0f,
                Events = new List<WardenObjectiveEventData>()
            };
        }

        if (!data.Enabled)
        {
            // A disabled definition only calls SetGroupEnabled with false for its group and adds
            // no players.
            MELDARIAAllDownEventGroupManager.Current.SetGroupEnabled(data.Count, false);
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 all-down event group {data.Count} disabled and cleared.");
            return;
        }

        List<PlayerAgent> players = ResolvePlayers(eventData, data);
        // added comes from the manager and can be lower than players.Count.
        int added = MELDARIAAllDownEventGroupManager.Current.AddPlayersToGroup(data.Count, players, data.Events);
        MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 all-down event group {data.Count}: added {added}/{players.Count} player(s), Events={data.Events.Count}.");
    }

    /// <summary>
    /// Players come from the trigger scope if it yields any. Otherwise they come from a sphere
    /// around the origin when the radius is positive, and otherwise every living player is used. A
    /// scope that yields nobody falls through to the radius rule instead of returning an empty
    /// list.
    /// </summary>
    private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, MELDARIAType2005EventData data)
    {
        MELDARIAType2003TriggerScope? context = MELDARIAType2003TriggerScope.Current;
        if (context != null)
        {
            List<PlayerAgent> contextPlayers = ResolvePlayersFromContext(context);
            if (contextPlayers.Count > 0)
            {
                return contextPlayers;
            }
        }

        // Count is the MELDARIA group index. Position + FogTransitionDuration are repurposed as optional radius/center.
        float radius = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
        Vector3 origin = data.HasPosition ? data.Position : eventData.Position;
        // A radius of zero or below selects every living player, wherever they stand.
        if (radius > 0f)
        {
            return GetPlayersInRadius(origin, radius);
        }

        return GetAllPlayers();
    }

    /// <summary>
    /// The scope's collider takes precedence over its radius, and its radius over the triggering
    /// player. A collider that contains nobody still returns an empty list here.
    /// </summary>
    private static List<PlayerAgent> ResolvePlayersFromContext(MELDARIAType2003TriggerScope context)
    {
        if (context.Collider != null)
        {
            List<PlayerAgent> players = new();
            foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                try
                {
                    if (LG_CollisionWorldEventTrigger.IsInside(context.Collider, player.Position))
                    {
                        players.Add(player);
                    }
                }
                catch
                {
                    // If the exact containment test throws, the collider's axis-aligned bounds box
                    // is used instead, which can admit players just outside a rotated or non-box
                    // shape.
                    try
                    {
                        if (context.Collider.bounds.Contains(player.Position))
                        {
                            players.Add(player);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return players;
        }

        if (context.HasRadius)
        {
            return GetPlayersInRadius(context.Position, context.Radius);
        }

        if (context.TriggeringPlayer != null && context.TriggeringPlayer.Alive)
        {
            return new List<PlayerAgent> { context.TriggeringPlayer };
        }

        return new List<PlayerAgent>();
    }

    private static List<PlayerAgent> GetPlayersInRadius(Vector3 origin, float radius)
    {
        // Squared distances avoid a square root, and the boundary is included. For example, radius
        // 3 gives 9, so a player offset by (2, 2, 0), with a squared distance of 8, is added.
        float radiusSqr = radius * radius;
        List<PlayerAgent> players = new();
        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player == null || !player.Alive)
            {
                continue;
            }
            if ((player.Position - origin).sqrMagnitude <= radiusSqr)
            {
                players.Add(player);
            }
        }
        return players;
    }

    /// <summary>
    /// Skips null entries and dead players; the order follows PlayerManager.PlayerAgentsInLevel.
    /// </summary>
    private static List<PlayerAgent> GetAllPlayers()
    {
        List<PlayerAgent> players = new();
        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Alive)
            {
                players.Add(player);
            }
        }
        return players;
    }
}
