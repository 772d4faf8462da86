/*
 * Checks a map-object definition before it is applied and returns a message for the first problem
 * found, or null when every enabled entry passes. Entries are keyed the same way as placements, so
 * the duplicate check matches the keys used when objects are placed.
 */
using System.Text.Json;

namespace AldeTor;

internal static class TONativeMapObjectValidation
{
    internal static string? Validate(TONativeMapObjectDefinition definition)
    {
        if (definition.Objects is not { } objects)
            return "Objects must be an array";
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < objects.Count; index++)
        {
            var entry = objects[index];
            if (entry == null)
                return "Objects contains null";
            // Disabled entries are skipped before the key is taken, so they may reuse an Id or
            // leave fields unset.
            if (!entry.Enabled)
                continue;
            var key = string.IsNullOrWhiteSpace(entry.Id) ? "#" + index : entry.Id!;
            if (!ids.Add(key))
                return "Duplicate object Id: " + key;
            if (string.IsNullOrWhiteSpace(entry.PrefabPath))
                return key + ": PrefabPath is required";
            var part = string.Equals(entry.SourceType, "PrefabPart", StringComparison.OrdinalIgnoreCase);
            if (!part && !string.Equals(entry.SourceType, "Prefab", StringComparison.OrdinalIgnoreCase))
                return key + ": SourceType must be Prefab or PrefabPart";
            // Rejecting leading, trailing and doubled slashes ensures Split('/') yields no empty
            // segment names.
            if (part && (string.IsNullOrWhiteSpace(entry.SourceChildPath) ||
                entry.SourceChildPath!.StartsWith("/", StringComparison.Ordinal) ||
                entry.SourceChildPath.EndsWith("/", StringComparison.Ordinal) ||
                entry.SourceChildPath.Contains("//")))
                return key + ": PrefabPart requires a relative SourceChildPath";
            if (part && entry.SourceChildIndices != null)
            {
                // Matches the index-count check in the session's Select, e.g. "A/B/C" needs three
                // indices.
                if (entry.SourceChildIndices.Count != entry.SourceChildPath!.Split('/').Length)
                    return key + ": SourceChildIndices must match path depth";
                foreach (var childIndex in entry.SourceChildIndices)
                    if (childIndex < 0)
                        return key + ": SourceChildIndices cannot be negative";
            }
            // A null CollisionMode matches neither name and is rejected.
            if (!string.Equals(entry.CollisionMode, "Source", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entry.CollisionMode, "Mesh", StringComparison.OrdinalIgnoreCase))
                return key + ": CollisionMode must be Source or Mesh";
            // Finite returns false for a null vector, and short-circuiting means Scale is known to
            // be non-null before its components are compared with zero.
            if (!Finite(entry.Position) || !Finite(entry.Rotation) || !Finite(entry.Scale) ||
                entry.Scale!.X == 0 || entry.Scale.Y == 0 || entry.Scale.Z == 0)
                return key + ": transform must be finite and Scale must be nonzero";
            if (entry.SourceShard is null || entry.SourceShard.Contains("/") || entry.SourceShard.Contains("\\"))
                return key + ": SourceShard must be a shard name, not a file path";
        }
        return null;
    }

    private static bool Finite(TONativeMapObjectVector3? value) =>
        value != null && float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
