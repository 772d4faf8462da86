/*
 * Finds warden events of Type 2013 or 2014 in raw JSON text and keeps their parsed extra data next
 * to the live game events. The extra data is indexed two ways: by the live event's native pointer,
 * and by a loose signature built from Count, Enabled, FogTransitionDuration, Position and
 * EventType. Capture receives JSON text with its deserialized result, registers every definition
 * it finds, and pairs live events with definitions in order. ScanDiskForDefinitions reads .json
 * files under the plugin, GameData and Custom roots. TryGet first checks the pointer cache, then
 * falls back to the signature, and forces at most one rescan per type and count slot.
 * RefreshForLevel clears all state and rescans.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using ExtraObjectiveSetup.JSON;

namespace AldeTor
{
    internal static class MELDARIAReviveSidecarStore
    {
        /// <summary>
        /// True only while DeserializeEvents runs, so Capture returns early if it is reached during
        /// that nested deserialization instead of parsing the same definitions again.
        /// </summary>
        private static bool _isDeserializingSidecarEvents;
        /// <summary>
        /// Makes ScanDiskForDefinitions a no-op until TryGet or RefreshForLevel resets it.
        /// </summary>
        private static bool _diskScanned;
        /// <summary>
        /// Holds one bit per type and count slot that has already forced a rescan after a miss.
        /// Only RefreshForLevel clears it.
        /// </summary>
        private static int _missingRefreshMask;

        internal static bool TryGet(GameData.WardenObjectiveEventData eventData, out MELDARIAReviveEventData data)
        {
            if (TryGetCached(eventData, out data))
            {
                return true;
            }

            if (eventData == null)
            {
                return false;
            }

            var type = (int)eventData.Type;
            // The range check keeps the shift below in its slot. A negative or oversized Count
            // would otherwise land on another type's bits or outside the mask.
            if ((type != 2013 && type != 2014) || eventData.Count < 0 || eventData.Count >= MELDARIAReviveEventGroupManager.MaxGroups)
            {
                return false;
            }

            // 2013 is count 0..3 at bits 0..3; 2014 is count 0..3 at bits 4..7.
            int missingBit = 1 << ((type - 2013) * MELDARIAReviveEventGroupManager.MaxGroups + eventData.Count);
            // If MaxGroups is 4, as the comment above assumes, type 2014 with Count 2 gives 1 <<
            // (1*4+2) = 64. A slot that missed once returns false from then on without touching
            // the disk again.
            if ((_missingRefreshMask & missingBit) != 0)
            {
                return false;
            }

            // Chained mods can become active after our first early scan. If a
            // 2013/2014 event reaches us before pointer mapping, refresh once
            // for this miss and keep steady-state work unchanged.
            _missingRefreshMask |= missingBit;
            // The guard must be reset here, or ScanDiskForDefinitions would return at once after
            // the first scan.
            _diskScanned = false;
            ScanDiskForDefinitions();
            // If this retry also misses, the bit stays set, so the slot costs nothing on later
            // calls.
            return TryGetCached(eventData, out data);
        }

        /// <summary>
        /// Pointer entries from before the reset are dropped along with all loose data, so every
        /// mapping is rebuilt from a fresh disk scan.
        /// </summary>
        internal static void RefreshForLevel()
        {
            ByEventPointer.Clear();
            ByLooseSignature.Clear();
            RegisteredLooseFingerprints.Clear();
            AmbiguousWarningPrinted.Clear();
            _missingRefreshMask = 0;
            _diskScanned = false;
            ScanDiskForDefinitions();
        }

        /// <summary>
        /// A pointer hit counts only if the event's current signature still equals the cached
        /// definition's signature. On a mismatch, the loose lookup below runs and may overwrite the
        /// pointer entry.
        /// </summary>
        private static bool TryGetCached(GameData.WardenObjectiveEventData eventData, out MELDARIAReviveEventData data)
        {
            if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data))
            {
                if (MELDARIAReviveSignature.FromEvent(eventData).Equals(new MELDARIAReviveSignature(
                    data.Count,
                    data.Enabled,
                    data.FogTransitionDuration,
                    data.Position,
                    data.EventType)))
                {
                    return true;
                }
            }

            if (eventData != null)
            {
                var signature = MELDARIAReviveSignature.FromEvent(eventData);
                if (ByLooseSignature.TryGetValue(signature, out var matches) && matches.Count > 0)
                {
                    data = matches[0];
                    // HashSet.Add returns false once the signature is recorded, so this warning
                    // prints once per signature until RefreshForLevel.
                    if (matches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
                    {
                        MELDARIARuntime.Log?.LogWarning("MELDARIA Type 2013/2014 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
                    }

                    // Caches the fallback result by pointer, so the next lookup for this event
                    // takes the first branch.
                    ByEventPointer[eventData.Pointer] = data;
                    return true;
                }
            }

            data = null;
            return false;
        }

        /// <summary>
        /// Definitions found here go only into the loose index, because no live event objects are
        /// available to pair with them.
        /// </summary>
        internal static void ScanDiskForDefinitions()
        {
            if (_diskScanned)
            {
                return;
            }

            _diskScanned = true;
            int filesScanned = 0;
            int filesWithRevive = 0;
            int definitionsFound = 0;

            try
            {
                foreach (var file in EnumerateCandidateJsonFiles())
                {
                    filesScanned++;
                    string json;
                    // Unreadable files are skipped silently but still count toward filesScanned.
                    try { json = File.ReadAllText(file); } catch { continue; }
                    // This is a cheap substring filter. Any "2013" in the text passes it, and
                    // ParseReviveNodes weeds out the false positives.
                    if (!ContainsReviveType(json)) continue;

                    var parsed = ParseReviveNodes(json);
                    if (parsed.Count == 0) continue;

                    filesWithRevive++;
                    definitionsFound += parsed.Count;
                    // Repeated scans re-register the same nodes, and the fingerprint check in
                    // RegisterLoose absorbs the duplicates.
                    RegisterLoose(parsed);
                }
            }
            catch (System.Exception ex)
            {
                // An exception here ends the scan early. Definitions registered from earlier files
                // stay in place.
                MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2013/2014 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
            }

            if (definitionsFound > 0)
            {
                MELDARIARuntime.Log?.LogMessage($"MELDARIA Type 2013/2014 disk sidecar scan complete. FilesScanned={filesScanned}, FilesWithRevive={filesWithRevive}, Definitions={definitionsFound}.");
            }
            else
            {
                MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2013/2014 disk sidecar scan complete. FilesScanned={filesScanned}, Definitions=0.");
            }
        }

        /// <summary>
        /// The json argument is the raw text, and result is whatever it deserialized into.
        /// Definitions are registered loosely even when result is null or holds no events.
        /// </summary>
        internal static void Capture(string json, object result)
        {
            if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || !ContainsReviveType(json))
            {
                return;
            }

            var parsed = ParseReviveNodes(json);
            if (parsed.Count == 0)
            {
                return;
            }

            RegisterLoose(parsed);
            if (result == null)
            {
                return;
            }

            var liveEvents = new List<GameData.WardenObjectiveEventData>();
            // The visited set compares by reference, so cycles and shared objects are walked once
            // no matter how their types define Equals.
            CollectEvents(result, liveEvents, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
            if (liveEvents.Count == 0)
            {
                return;
            }

            // Match by vanilla signature in the same order. CollectEvents follows
            // property / field declaration order and lists preserve their JSON order.
            var pendingBySignature = new Dictionary<MELDARIAReviveSignature, Queue<MELDARIAReviveEventData>>();
            // One FIFO queue per signature makes the nth parsed definition with a given signature
            // go to the nth live event with that signature. Say definitions A and B share a
            // signature and live events e1 and e2 match it: then e1 gets A and e2 gets B. A third
            // matching event finds the queue empty and is left to the loose fallback, which
            // returns A.
            foreach (var data in parsed)
            {
                var sig = new MELDARIAReviveSignature(data.Count, data.Enabled, data.FogTransitionDuration, data.Position, data.EventType);
                if (!pendingBySignature.TryGetValue(sig, out var queue))
                {
                    queue = new Queue<MELDARIAReviveEventData>();
                    pendingBySignature[sig] = queue;
                }
                queue.Enqueue(data);
            }

            foreach (var eventData in liveEvents)
            {
                // CollectEvents returns events of every type, so non-revive events are filtered
                // out here.
                if ((int)eventData.Type != 2013 && (int)eventData.Type != 2014)
                {
                    continue;
                }

                MELDARIAReviveEventData data = null;
                var sig = MELDARIAReviveSignature.FromEvent(eventData);

                if (pendingBySignature.TryGetValue(sig, out var queue) && queue.Count > 0)
                {
                    data = queue.Dequeue();
                }

                if (data != null)
                {
                    // This overwrites any earlier mapping for the same pointer.
                    ByEventPointer[eventData.Pointer] = data;
                }
            }
        }

        /// <summary>
        /// RegisterDefinition runs before the duplicate check, so it sees every parsed entry,
        /// repeats included.
        /// </summary>
        private static void RegisterLoose(IEnumerable<MELDARIAReviveEventData> parsed)
        {
            foreach (var data in parsed)
            {
                MELDARIAReviveEventSync.RegisterDefinition(data);
                var fingerprint = GetLooseFingerprint(data);
                // The add fails for a fingerprint already seen, so a repeated definition is not
                // added to its bucket again.
                if (!RegisteredLooseFingerprints.Add(fingerprint))
                {
                    continue;
                }

                var sig = new MELDARIAReviveSignature(data.Count, data.Enabled, data.FogTransitionDuration, data.Position, data.EventType);
                if (!ByLooseSignature.TryGetValue(sig, out var bucket))
                {
                    bucket = new List<MELDARIAReviveEventData>(1);
                    ByLooseSignature[sig] = bucket;
                }
                bucket.Add(data);
            }
        }

        /// <summary>
        /// The key is the compact text that JsonNode.ToJsonString produces. Nodes that differ only
        /// in whitespace or skipped comments therefore share a key, while a different property
        /// order gives a different key.
        /// </summary>
        private static string GetLooseFingerprint(MELDARIAReviveEventData data)
        {
            // ParseEventData stores the exact node JSON in DefinitionKey. Use it as
            // the dedup key so repeated scans do not inflate the loose signature bucket.
            return data.DefinitionKey;
        }

        private static bool ContainsReviveType(string json)
        {
            // Ordinal substring checks cover a numeric Type, a numeric string, and the two type
            // names that ReadEventType accepts.
            return json.Contains("2013", System.StringComparison.Ordinal)
                || json.Contains("2014", System.StringComparison.Ordinal)
                || json.Contains("MELDARIA_AddPlayersToReviveEventGroup", System.StringComparison.Ordinal)
                || json.Contains("MELDARIA_AddPlayersToAllRevivedEventGroup", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// This is an iterator method, so the roots are gathered only when enumeration starts.
        /// Roots are deduplicated by full path, ignoring case.
        /// </summary>
        private static IEnumerable<string> EnumerateCandidateJsonFiles()
        {
            var roots = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            AddRoot(BepInEx.Paths.PluginPath);
            AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "GameData"));
            AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "Custom"));

            foreach (var root in roots)
            {
                IEnumerable<string> files;
                // ToArray lists each whole tree inside the try, because C# forbids yield return
                // inside a try that has a catch. A failure anywhere skips that entire root.
                try { files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToArray(); }
                catch { continue; }

                foreach (var file in files)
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

        /// <summary>
        /// Property names match case-insensitively, and trailing commas and comments are allowed.
        /// If traversal throws partway through, the entries already added are still returned.
        /// </summary>
        private static List<MELDARIAReviveEventData> ParseReviveNodes(string json)
        {
            var output = new List<MELDARIAReviveEventData>();
            try
            {
                var options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
                var root = JsonNode.Parse(json, options, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                if (root != null)
                {
                    TraverseJson(root, output);
                }
            }
            catch
            {
                // The vanilla deserializer complains loudly for malformed JSON.
                // Keep the sidecar reader quiet and simply return an empty parse.
            }

            return output;
        }

        /// <summary>
        /// Walks depth first in document order, which the ordered pairing in Capture relies on.
        /// </summary>
        private static void TraverseJson(JsonNode node, List<MELDARIAReviveEventData> output)
        {
            if (node is JsonObject obj)
            {
                // A matching object is still descended into, so revive objects nested in its own
                // Events also become separate definitions.
                if (IsReviveObject(obj))
                {
                    output.Add(ParseEventData(obj));
                }

                foreach (var pair in obj)
                {
                    if (pair.Value != null)
                    {
                        TraverseJson(pair.Value, output);
                    }
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item != null)
                    {
                        TraverseJson(item, output);
                    }
                }
            }
        }

        /// <summary>
        /// Type may be a number, a numeric string, or one of the two names. Anything else,
        /// including a missing Type, reads as 0.
        /// </summary>
        private static int ReadEventType(JsonObject obj)
        {
            if (!obj.TryGetPropertyValue("Type", out var typeNode) || typeNode is not JsonValue typeValue)
            {
                return 0;
            }

            if (typeValue.TryGetValue<int>(out var typeInt))
            {
                return typeInt;
            }

            if (typeValue.TryGetValue<string>(out var typeText))
            {
                if (int.TryParse(typeText, out typeInt))
                {
                    return typeInt;
                }

                if (typeText == "MELDARIA_AddPlayersToReviveEventGroup") return 2013;
                if (typeText == "MELDARIA_AddPlayersToAllRevivedEventGroup") return 2014;
            }

            return 0;
        }

        private static bool IsReviveObject(JsonObject obj)
        {
            var type = ReadEventType(obj);
            return type == 2013 || type == 2014;
        }

        private static MELDARIAReviveEventData ParseEventData(JsonObject obj)
        {
            // The Has flags record whether each key was present, because the defaults used
            // (Enabled true, zero duration, zero vector) look the same as explicit values.
            var data = new MELDARIAReviveEventData
            {
                EventType = ReadEventType(obj),
                DefinitionKey = obj.ToJsonString(),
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
                // The nested node is re-serialized and run through the regular EOS deserializer to
                // produce real event objects.
                data.Events = DeserializeEvents(eventsNode.ToJsonString());
            }

            return data;
        }

        private static List<GameData.WardenObjectiveEventData> DeserializeEvents(string json)
        {
            try
            {
                // Set before the call and cleared in finally, so the flag resets even when
                // deserialization throws.
                _isDeserializingSidecarEvents = true;

                return EOSJson.Deserialize<List<GameData.WardenObjectiveEventData>>(json)
                    ?? new List<GameData.WardenObjectiveEventData>();
            }
            catch (System.Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2013/2014 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
                // On failure a warning is logged and an empty list returned, so the definition is
                // kept without nested events.
                return new List<GameData.WardenObjectiveEventData>();
            }
            finally
            {
                _isDeserializingSidecarEvents = false;
            }
        }

        /// <summary>
        /// Builds the event list that Capture pairs with parsed definitions. Recursion stops past
        /// depth 12.
        /// </summary>
        private static void CollectEvents(object obj, List<GameData.WardenObjectiveEventData> output, HashSet<object> visited, int depth)
        {
            // visited.Add runs before the type test, so an event reachable along two paths is
            // added only once.
            if (obj == null || depth > 12 || !visited.Add(obj))
            {
                return;
            }

            if (obj is GameData.WardenObjectiveEventData eventData)
            {
                output.Add(eventData);
                // Events are leaves. Their own members, including any nested event lists, are not
                // searched.
                return;
            }

            if (obj is System.Collections.IEnumerable enumerable && obj is not string)
            {
                foreach (var item in enumerable)
                {
                    if (item != null)
                    {
                        CollectEvents(item, output, visited, depth + 1);
                    }
                }
                return;
            }

            var type = obj.GetType();
            // Primitives, enums and strings cannot hold events, so reflection is skipped for them.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                return;
            }

            foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                // Indexers need arguments, and calling GetValue on them without any would throw.
                if (prop.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                try
                {
                    var child = prop.GetValue(obj);
                    if (child != null)
                    {
                        CollectEvents(child, output, visited, depth + 1);
                    }
                }
                catch
                {
                    // Some Il2Cpp wrappers expose properties that cannot be read at
                    // every lifecycle stage. Failure means no sidecar mapping.
                }
            }

            // Fields are walked after properties, so a property and its backing field can reach
            // the same object. The visited set stops the second visit.
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                try
                {
                    var child = field.GetValue(obj);
                    if (child != null)
                    {
                        CollectEvents(child, output, visited, depth + 1);
                    }
                }
                catch
                {
                    // Same defensive pattern as property traversal above.
                }
            }
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string. A missing key, a non-value node or an
        /// unparsable value gives the fallback.
        /// </summary>
        private static int ReadInt(JsonObject node, string name, int fallback)
        {
            try
            {
                if (node.TryGetPropertyValue(name, out var value))
                {
                    if (value is JsonValue jsonValue)
                    {
                        if (jsonValue.TryGetValue<int>(out var i)) return i;
                        if (jsonValue.TryGetValue<string>(out var s) && int.TryParse(s, out i)) return i;
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        private static float ReadFloat(JsonObject node, string name, float fallback)
        {
            try
            {
                if (node.TryGetPropertyValue(name, out var value))
                {
                    if (value is JsonValue jsonValue)
                    {
                        if (jsonValue.TryGetValue<float>(out var f)) return f;
                        if (jsonValue.TryGetValue<double>(out var d)) return (float)d;
                        // The string form is parsed with the invariant culture, so "1.5" reads the
                        // same whatever the game's locale.
                        if (jsonValue.TryGetValue<string>(out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) return f;
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "true" both count as true.
        /// </summary>
        private static bool ReadBool(JsonObject node, string name, bool fallback)
        {
            try
            {
                if (node.TryGetPropertyValue(name, out var value))
                {
                    if (value is JsonValue jsonValue)
                    {
                        if (jsonValue.TryGetValue<bool>(out var b)) return b;
                        if (jsonValue.TryGetValue<string>(out var s) && bool.TryParse(s, out b)) return b;
                    }
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// A Position that is missing or not an object becomes Vector3.zero, and a missing x, y or
        /// z reads as 0.
        /// </summary>
        private static UnityEngine.Vector3 ReadVector3(JsonNode node)
        {
            if (node is not JsonObject obj)
            {
                return UnityEngine.Vector3.zero;
            }

            return new UnityEngine.Vector3(
                ReadFloat(obj, "x", 0f),
                ReadFloat(obj, "y", 0f),
                ReadFloat(obj, "z", 0f));
        }

        /// <summary>
        /// Keyed by the live event's native pointer. Capture, or a successful fallback in
        /// TryGetCached, fills it.
        /// </summary>
        private static readonly Dictionary<nint, MELDARIAReviveEventData> ByEventPointer = new();
        /// <summary>
        /// Each bucket keeps registration order, so the fallback's first match is the earliest
        /// definition registered.
        /// </summary>
        private static readonly Dictionary<MELDARIAReviveSignature, List<MELDARIAReviveEventData>> ByLooseSignature = new();
        /// <summary>
        /// Holds the DefinitionKey of every definition already bucketed, which stops repeated scans
        /// from growing the buckets.
        /// </summary>
        private static readonly HashSet<string> RegisteredLooseFingerprints = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Signatures whose ambiguity warning has already been logged since the last refresh.
        /// </summary>
        private static readonly HashSet<MELDARIAReviveSignature> AmbiguousWarningPrinted = new();
    }
}
