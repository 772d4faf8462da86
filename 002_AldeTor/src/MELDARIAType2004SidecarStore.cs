/*
 * Recovers the nested Events list of Type 2004 definitions by reparsing raw JSON, and hands it
 * back for a vanilla WardenObjectiveEventData at run time. Capture receives JSON text together
 * with its deserialized result, and ScanDiskForDefinitions reads JSON files under the plugin
 * folder and the BepInEx GameData and Custom folders. Both parse matching objects into
 * MELDARIAType2004EventData and register them in a loose index keyed by a quantized outer
 * signature. Capture also binds definitions to vanilla event objects by pointer. TryGet tries the
 * pointer first, then the signature, and finally the single registered definition if exactly one
 * exists.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime.InteropTypes;
using BepInEx;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExtraObjectiveSetup.JSON;
using GameData;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Preserves nested events for Type 2004 events.
///
/// MELDARIA_AddPlayersToDeathEventGroup (2004) uses nested event lists.
/// The vanilla event data drops nested Events, so this sidecar keeps them
/// alongside the outer Count/Enabled/Position/FogTransitionDuration values.
/// </summary>
internal sealed class MELDARIAType2004EventData
{
    internal MELDARIADeathDefinitionId DefinitionId { get; set; }
    internal int Count { get; set; }
    /// <summary>
    /// Enabled defaults to true, matching ParseEventData when the Enabled key is missing.
    /// </summary>
    internal bool Enabled { get; set; } = true;
    /// <summary>
    /// The Has flags record whether each key appeared in the JSON, so an explicit zero can be told
    /// apart from an absent value. ResolvePlayers relies on this for Position and
    /// FogTransitionDuration.
    /// </summary>
    internal bool HasEnabled { get; set; }
    internal Vector3 Position { get; set; }
    internal bool HasPosition { get; set; }
    internal float FogTransitionDuration { get; set; }
    internal bool HasFogTransitionDuration { get; set; }
    internal List<WardenObjectiveEventData> Events { get; set; } = new();
}

/// <summary>
/// The signature covers only the outer vanilla fields, never the nested Events. Two definitions
/// that differ only in their Events therefore share one signature.
/// </summary>
internal readonly struct MELDARIAType2004Signature : IEquatable<MELDARIAType2004Signature>
{
    private readonly int _count;
    private readonly bool _enabled;
    private readonly int _radius1000;
    private readonly int _x1000;
    private readonly int _y1000;
    private readonly int _z1000;

    internal MELDARIAType2004Signature(int count, bool enabled, float radius, Vector3 position)
    {
        _count = count;
        _enabled = enabled;
        // FogTransitionDuration is passed in as the radius, so it takes part in matching at the
        // same thousandth precision as the coordinates.
        _radius1000 = Quantize(radius);
        _x1000 = Quantize(position.x);
        _y1000 = Quantize(position.y);
        _z1000 = Quantize(position.z);
    }

    internal static MELDARIAType2004Signature FromEvent(WardenObjectiveEventData e)
    {
        return new MELDARIAType2004Signature(e.Count, e.Enabled, e.FogTransitionDuration, e.Position);
    }

    public bool Equals(MELDARIAType2004Signature other)
    {
        return _count == other._count
            && _enabled == other._enabled
            && _radius1000 == other._radius1000
            && _x1000 == other._x1000
            && _y1000 == other._y1000
            && _z1000 == other._z1000;
    }

    public override bool Equals(object obj)
    {
        return obj is MELDARIAType2004Signature other && Equals(other);
    }

    public override int GetHashCode()
    {
        // The hash uses exactly the fields compared in Equals, which keeps it consistent for
        // dictionary and set keys.
        return HashCode.Combine(_count, _enabled, _radius1000, _x1000, _y1000, _z1000);
    }

    private static int Quantize(float value)
    {
        // NaN and infinity both map to 0, so they match each other and any value that rounds to 0.
        if (float.IsNaN(value) || float.IsInfinity(value))
            return 0;

        // Values are compared in thousandths. For example, 12.3456 becomes 12345.6 and rounds to
        // 12346, and values within about 0.0005 of each other share a result.
        return (int)Math.Round(value * 1000f);
    }
}

internal static class MELDARIAType2004SidecarStore
{
    /// <summary>
    /// This map is keyed by the Il2Cpp object pointer of a vanilla event. Capture fills it, and
    /// TryGet adds entries lazily so later lookups skip matching.
    /// </summary>
    private static readonly Dictionary<nint, MELDARIAType2004EventData> ByEventPointer = new();
    /// <summary>
    /// Each signature holds a list because distinct definitions can share a signature. TryGet
    /// always takes the first one registered.
    /// </summary>
    private static readonly Dictionary<MELDARIAType2004Signature, List<MELDARIAType2004EventData>> ByLooseSignature = new();
    /// <summary>
    /// Every distinct registered definition, in registration order. It is only consulted when it
    /// holds exactly one entry.
    /// </summary>
    private static readonly List<MELDARIAType2004EventData> LooseFallback = new();
    /// <summary>
    /// Fingerprints stop the same definition from registering twice when both the disk scan and
    /// Capture parse it.
    /// </summary>
    private static readonly HashSet<string> RegisteredLooseFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// Limits the ambiguity warning to once per signature.
    /// </summary>
    private static readonly HashSet<MELDARIAType2004Signature> AmbiguousWarningPrinted = new();
    /// <summary>
    /// This is true only while EOSJson deserializes nested Events. Capture returns early while it
    /// is set.
    /// </summary>
    private static bool _isDeserializingSidecarEvents;
    /// <summary>
    /// This is set once per process lifetime of the static class.
    /// </summary>
    private static bool _diskScanned;

    /// <summary>
    /// Returns false with data set to null only when all three lookups fail. A null eventData skips
    /// straight to the single-definition fallback.
    /// </summary>
    internal static bool TryGet(WardenObjectiveEventData eventData, out MELDARIAType2004EventData data)
    {
        if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data))
            return true;

        // Fallback when no pointer mapping was captured for this event instance:
        // match by the loose vanilla signature instead.
        if (eventData != null)
        {
            var signature = MELDARIAType2004Signature.FromEvent(eventData);

            if (ByLooseSignature.TryGetValue(signature, out var looseMatches) && looseMatches.Count > 0)
            {
                // With several candidates, this silently depends on registration order, which is
                // disk-scan order or capture order.
                data = looseMatches[0];

                if (looseMatches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
                {
                    MELDARIARuntime.Log?.LogWarning(
                        "MELDARIA Type 2004 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
                }

                // The match is cached by pointer, so this event instance resolves directly next
                // time, even if its fields change later.
                ByEventPointer[eventData.Pointer] = data;
                return true;
            }
        }

        // If exactly one distinct definition was ever registered, it is returned even when the
        // signature does not match. For example, a pack with a single 2004 definition serves it to
        // any event.
        if (LooseFallback.Count == 1)
        {
            data = LooseFallback[0];

            if (eventData != null)
                ByEventPointer[eventData.Pointer] = data;

            return true;
        }

        data = null!;
        return false;
    }

    /// <summary>
    /// Scans candidate JSON files under the plugin, GameData and Custom folders and registers any
    /// MELDARIA_AddPlayersToDeathEventGroup definitions it can parse, so nested events are available
    /// even when they were not captured while the level data was being deserialized.
    /// Safe to call multiple times.
    /// </summary>
    internal static void ScanDiskForDefinitions()
    {
        if (_diskScanned)
            return;

        // The flag is set before scanning, so a scan that throws midway is never retried.
        _diskScanned = true;

        int filesScanned = 0;
        int filesWithType2004 = 0;
        int definitions = 0;

        try
        {
            foreach (var path in EnumerateCandidateJsonFiles())
            {
                filesScanned++;

                string text;
                try
                {
                    // Unreadable files are skipped without a log entry or a stop.
                    text = File.ReadAllText(path);
                }
                catch
                {
                    continue;
                }

                // This is a cheap text prefilter. A file must contain "2004" or the event name
                // somewhere, or it is never parsed.
                if (text.IndexOf("2004", StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf(nameof(MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup), StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // Files that pass the prefilter but contain no 2004 object are not counted in
                // FilesWithType2004.
                var parsed = ParseType2004Nodes(text);

                if (parsed.Count == 0)
                    continue;

                filesWithType2004++;
                definitions += parsed.Count;
                // Disk definitions only enter the loose index. Pointer bindings come from Capture
                // or from lazy TryGet lookups.
                RegisterLoose(parsed);
            }
        }
        catch (Exception ex)
        {
            // An exception here ends the scan, but the counts reached so far are still logged
            // below.
            MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2004 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
        }

        // Finding definitions is logged at message level, while an empty scan is logged only at
        // debug level.
        if (definitions > 0)
            MELDARIARuntime.Log?.LogMessage($"MELDARIA Type 2004 disk sidecar scan complete. FilesScanned={filesScanned}, FilesWithType2004={filesWithType2004}, Definitions={definitions}.");
        else
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2004 disk sidecar scan complete. FilesScanned={filesScanned}, Definitions=0.");
    }

    /// <summary>
    /// json is the raw text and result is whatever was deserialized from it. A null result still
    /// registers definitions in the loose index but binds no pointers.
    /// </summary>
    internal static void Capture(string json, object? result)
    {
        // A text containing "2004" anywhere, even as an unrelated number, passes this prefilter.
        // The real check happens in IsType2004Object.
        if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || (json.IndexOf("2004", StringComparison.OrdinalIgnoreCase) < 0 && json.IndexOf(nameof(MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup), StringComparison.OrdinalIgnoreCase) < 0))
            return;

        var parsed = ParseType2004Nodes(json);

        if (parsed.Count == 0)
            return;

        // Keep the loose fallback warm. This is useful when the vanilla WardenObjectiveEventData
        // instance used later by LevelGeneration is preserved but no pointer mapping was captured.
        RegisterLoose(parsed);

        if (result == null)
            return;

        var vanillaEvents = new List<WardenObjectiveEventData>();
        // The visited set uses reference equality, so cyclic object graphs end, and objects that
        // compare equal by value are still walked separately.
        CollectEvents(result, vanillaEvents, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);

        // Only events whose numeric Type equals the 2004 value are bound. Other collected events
        // are ignored.
        var type2004Events = vanillaEvents
            .Where(static e => e != null && (int)e.Type == (int)MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup)
            .ToList();

        if (type2004Events.Count == 0)
            return;

        // Each signature gets a queue in parse order. The nth vanilla event with a given signature
        // receives the nth parsed definition that has that signature.
        var signatureQueues = new Dictionary<MELDARIAType2004Signature, Queue<MELDARIAType2004EventData>>();

        foreach (var item in parsed)
        {
            var signature = new MELDARIAType2004Signature(
                item.Count,
                item.Enabled,
                item.FogTransitionDuration,
                item.Position);

            if (!signatureQueues.TryGetValue(signature, out var queue))
            {
                queue = new Queue<MELDARIAType2004EventData>();
                signatureQueues[signature] = queue;
            }

            queue.Enqueue(item);
        }

        // Vanilla events whose signature matches no queued definition wait until every signature
        // match is bound.
        var unmatched = new List<WardenObjectiveEventData>();

        foreach (var e in type2004Events)
        {
            MELDARIAType2004EventData? match = null;
            var signature = MELDARIAType2004Signature.FromEvent(e);

            if (signatureQueues.TryGetValue(signature, out var signatureQueue) && signatureQueue.Count > 0)
            {
                // Once a signature's queue runs dry, further vanilla events with that signature go
                // to the unmatched list.
                match = signatureQueue.Dequeue();
            }
            else
            {
                unmatched.Add(e);
            }

            if (match != null)
                ByEventPointer[e.Pointer] = match;
        }

        // They take, in document order, the definitions that no signature match took. Events left
        // unmatched get no pointer entry. TryGet resolves them later by signature or the single
        // fallback.
        var fallbackQueue = new Queue<MELDARIAType2004EventData>(parsed.Where(left => signatureQueues.Values.Any(queue => queue.Contains(left))));
        // For example, suppose the parsed definitions are A with signature S1 and B with S2, and
        // the vanilla events are e1 with S1 and e2 with S3. Then e1 takes A, and e2 takes B, which
        // is still waiting in the S2 queue.
        foreach (var e in unmatched)
        {
            if (fallbackQueue.Count > 0)
                ByEventPointer[e.Pointer] = fallbackQueue.Dequeue();
        }
    }

    /// <summary>
    /// Adds each new definition to both the signature index and LooseFallback, keeping registration
    /// order.
    /// </summary>
    private static void RegisterLoose(IEnumerable<MELDARIAType2004EventData> parsed)
    {
        foreach (var item in parsed)
        {
            var fingerprint = GetLooseFingerprint(item);

            // Duplicates are skipped before any index is touched, so LooseFallback only grows with
            // distinct definitions.
            if (!RegisteredLooseFingerprints.Add(fingerprint))
                continue;

            var signature = new MELDARIAType2004Signature(
                item.Count,
                item.Enabled,
                item.FogTransitionDuration,
                item.Position);

            if (!ByLooseSignature.TryGetValue(signature, out var matches))
            {
                matches = new List<MELDARIAType2004EventData>(1);
                ByLooseSignature[signature] = matches;
            }

            matches.Add(item);
            LooseFallback.Add(item);
        }
    }

    /// <summary>
    /// Builds a string that identifies a definition for deduplication only. Lookups never use it.
    /// </summary>
    private static string GetLooseFingerprint(MELDARIAType2004EventData data)
    {
        // This intentionally includes both the outer signature and nested event preview.
        // It does not matter if Count/Position/etc is not enough to uniquely identify a
        // level/definition: matching is still done by vanilla outer signature.
        var previewHash = 17;

        foreach (var e in data.Events)
        {
            // The mixing is order-sensitive, so the same nested events in a different order
            // produce a different fingerprint.
            previewHash = (previewHash * 31) + (int)e.Type;
            previewHash = (previewHash * 31) + e.Count;
            previewHash = (previewHash * 31) + e.LocalIndex.GetHashCode();
            previewHash = (previewHash * 31) + e.Layer.GetHashCode();
            previewHash = (previewHash * 31) + e.DimensionIndex.GetHashCode();
            previewHash = (previewHash * 31) + e.Position.GetHashCode();
            previewHash = (previewHash * 31) + e.FogTransitionDuration.GetHashCode();
        }

        // With no nested events, previewHash stays 17, so the string ends in "|0|17".
        return string.Join("|", data.Count, data.Enabled, data.FogTransitionDuration, data.Position.x, data.Position.y, data.Position.z, data.Events.Count, previewHash);
    }

    private static IEnumerable<string> EnumerateCandidateJsonFiles()
    {
        // Roots are normalized to full paths and compared case-insensitively, so overlapping
        // configured paths are scanned once.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddRoot(Paths.PluginPath);
        AddRoot(Path.Combine(Paths.BepInExRootPath, "GameData"));
        AddRoot(Path.Combine(Paths.BepInExRootPath, "Custom"));

        foreach (var root in roots)
        {
            IEnumerable<string> files;

            try
            {
                // The files are materialized inside the try so that access errors for this root
                // are caught here. C# does not allow a yield return inside a try that has a catch.
                files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToArray();
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
                yield return file;
        }

        void AddRoot(string? root)
        {
            if (string.IsNullOrWhiteSpace(root))
                return;

            // Blank or missing directories are skipped without an error.
            if (Directory.Exists(root))
                roots.Add(Path.GetFullPath(root));
        }
    }

    /// <summary>
    /// Parsing is lenient: it accepts trailing commas and comments, and matches property names
    /// without regard to case. Malformed JSON throws inside Parse and yields an empty list.
    /// </summary>
    private static List<MELDARIAType2004EventData> ParseType2004Nodes(string json)
    {
        var output = new List<MELDARIAType2004EventData>();

        try
        {
            var root = JsonNode.Parse(
                json,
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });

            if (root != null)
                TraverseJson(root, output);
        }
        catch
        {
            // Same policy as the rest of the sidecar: EOSJson is the primary parser;
            // this one is only meant to fill in data EOSJson dropped on its way in.
        }

        return output;
    }

    /// <summary>
    /// The walk is pre-order. A 2004 object is added before its children are searched, so 2004
    /// objects nested inside its Events are also collected, right after their parent.
    /// </summary>
    private static void TraverseJson(JsonNode node, List<MELDARIAType2004EventData> output)
    {
        switch (node)
        {
            case JsonObject obj when IsType2004Object(obj):
                output.Add(ParseEventData(obj));
                foreach (var child in obj)
                {
                    if (child.Value != null)
                        TraverseJson(child.Value, output);
                }
                break;

            // Non-2004 objects are walked for their children only.
            case JsonObject obj:
                foreach (var child in obj)
                {
                    if (child.Value != null)
                        TraverseJson(child.Value, output);
                }
                break;

            case JsonArray arr:
                foreach (var child in arr)
                {
                    if (child != null)
                        TraverseJson(child, output);
                }
                break;
        }
    }

    private static bool IsType2004Object(JsonObject obj)
    {
        // Type must be a JSON scalar. With the case-insensitive option, "type" also matches.
        if (!obj.TryGetPropertyValue("Type", out var typeNode) || typeNode is not JsonValue typeValue)
            return false;

        // A numeric Type matches only when it equals the enum's integer value.
        if (typeValue.TryGetValue<int>(out var typeInt))
            return typeInt == (int)MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup;

        if (typeValue.TryGetValue<string>(out var typeString))
        {
            // String Types match "2004" or the enum member name, ignoring case.
            return string.Equals(typeString, "2004", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(typeString, nameof(MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static MELDARIAType2004EventData ParseEventData(JsonObject obj)
    {
        // Missing or unreadable values fall back to Count 0, Enabled true, Position zero and
        // FogTransitionDuration 0. The Has flags still show whether each key existed.
        var data = new MELDARIAType2004EventData
        {
            Count = ReadInt(obj, "Count", 0),
            HasEnabled = obj.ContainsKey("Enabled"),
            Enabled = ReadBool(obj, "Enabled", true),

            HasPosition = obj.ContainsKey("Position"),
            Position = ReadVector3(obj.TryGetPropertyValue("Position", out var posNode) ? posNode : null),

            HasFogTransitionDuration = obj.ContainsKey("FogTransitionDuration"),
            FogTransitionDuration = ReadFloat(obj, "FogTransitionDuration", 0f)
        };

        if (obj.TryGetPropertyValue("Events", out var eventsNode) && eventsNode != null)
        {
            // The Events node is re-serialized and passed through EOSJson, so nested events are
            // read by the same parser as the rest of the data.
            data.Events = DeserializeEvents(eventsNode.ToJsonString());
        }

        // The object's raw JSON is passed to MELDARIADeathEventSync.RegisterDefinition for every
        // parsed definition, including those found by the disk scan.
        MELDARIADeathEventSync.RegisterDefinition(data, obj.ToJsonString());
        return data;
    }

    private static List<WardenObjectiveEventData> DeserializeEvents(string json)
    {
        try
        {
            // This makes Capture skip any call that arrives while EOSJson handles this nested
            // list.
            _isDeserializingSidecarEvents = true;
            // A null result becomes an empty list, so callers never receive null Events.
            return EOSJson.Deserialize<List<WardenObjectiveEventData>>(json)
                   ?? new List<WardenObjectiveEventData>();
        }
        catch (Exception ex)
        {
            MELDARIARuntime.Log?.LogWarning(
                $"MELDARIA Type 2004 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
            return new List<WardenObjectiveEventData>();
        }
        finally
        {
            // Reset in finally so that a failed deserialization does not leave Capture disabled.
            _isDeserializingSidecarEvents = false;
        }
    }

    /// <summary>
    /// Walks an arbitrary deserialized object by reflection and collects every
    /// WardenObjectiveEventData it reaches. For each object, properties are visited before fields.
    /// </summary>
    private static void CollectEvents(object? obj, List<WardenObjectiveEventData> output, HashSet<object> visited, int depth)
    {
        // The depth cap of 12 bounds the walk through large object graphs. Events nested deeper
        // than that are missed.
        if (obj == null || depth > 12)
            return;

        if (!visited.Add(obj))
            return;

        if (obj is WardenObjectiveEventData ev)
        {
            output.Add(ev);
            return; // Avoid crawling into every field/property of every collected event.
        }

        // Strings are excluded here because they enumerate as characters.
        if (obj is System.Collections.IEnumerable enumerable && obj is not string)
        {
            foreach (var item in enumerable)
            {
                if (item != null)
                    CollectEvents(item, output, visited, depth + 1);
            }

            return;
        }

        var t = obj.GetType();
        if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            return;

        foreach (var prop in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Indexers are skipped because GetValue would require index arguments.
            if (prop.GetIndexParameters().Length != 0)
                continue;

            try
            {
                var value = prop.GetValue(obj);
                if (value != null)
                    CollectEvents(value, output, visited, depth + 1);
            }
            catch
            {
                // Ignore JSON/property access problems from unrelated game objects.
            }
        }

        // Non-public fields are read too, so a backing field can reach an object that was already
        // reached through its property. The visited set stops the second walk.
        foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            try
            {
                var value = field.GetValue(obj);
                if (value != null)
                    CollectEvents(value, output, visited, depth + 1);
            }
            catch
            {
                // Ignore JSON/property access problems from unrelated game objects.
            }
        }
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string such as "3". Anything else returns the fallback.
    /// </summary>
    private static int ReadInt(JsonObject node, string name, int fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var value) && value is JsonValue jsonValue)
            {
                if (jsonValue.TryGetValue<int>(out var i))
                    return i;

                if (jsonValue.TryGetValue<string>(out var str) && int.TryParse(str, out i))
                    return i;
            }
        }
        catch
        {
            // Ignore sidecar parsing issues; vanilla object will still be used.
        }

        return fallback;
    }

    private static float ReadFloat(JsonObject node, string name, float fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var value) && value is JsonValue jsonValue)
            {
                // Tries float first, then double, then a string parsed with the invariant culture.
                // For example, "2.5" gives 2.5 whatever the machine's locale.
                if (jsonValue.TryGetValue<float>(out var f))
                    return f;

                if (jsonValue.TryGetValue<double>(out var d))
                    return (float)d;

                if (jsonValue.TryGetValue<string>(out var str) &&
                    float.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f))
                    return f;
            }
        }
        catch
        {
            // Ignore sidecar parsing issues; vanilla object will still be used.
        }

        return fallback;
    }

    private static bool ReadBool(JsonObject node, string name, bool fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var value) && value is JsonValue jsonValue)
            {
                if (jsonValue.TryGetValue<bool>(out var b))
                    return b;

                // bool.TryParse accepts "true" or "False" in any letter case. Other strings return
                // the fallback.
                if (jsonValue.TryGetValue<string>(out var str) && bool.TryParse(str, out b))
                    return b;
            }
        }
        catch
        {
            // Ignore sidecar parsing issues; vanilla object will still be used.
        }

        return fallback;
    }

    private static Vector3 ReadVector3(JsonNode? node)
    {
        // A missing or non-object Position gives Vector3.zero, and each missing axis reads as 0.
        if (node is not JsonObject obj)
            return Vector3.zero;

        return new Vector3(
            ReadFloat(obj, "x", 0f),
            ReadFloat(obj, "y", 0f),
            ReadFloat(obj, "z", 0f));
    }
}
