/*
 * Defines a value key for pairing live warden objective events with JSON definitions. Two keys are
 * equal when layer, dimension, zone, count, enabled flag, filter and rounded position all agree.
 * FromEvent builds a key from a live event and FromJson from a JSON object. The private readers
 * turn loose JSON values into numbers, flags, text and vectors, returning a fallback instead of
 * throwing.
 */
using System;
using System.Text.Json.Nodes;
using LevelGeneration;
using UnityEngine;
using GameData;

namespace AldeTor;

/// <summary>
/// Value key for pairing a loaded event with a JSON definition. It is built either from a live
/// event or from raw JSON.
/// </summary>
internal readonly struct MELDARIAType2003Signature : IEquatable<MELDARIAType2003Signature>
{
    private readonly int _layer;
    private readonly int _dimensionIndex;
    private readonly int _localIndex;
    private readonly int _count;
    /// <summary>
    /// Stored as 0 or 1 so it hashes like the other fields.
    /// </summary>
    private readonly int _enabled;
    /// <summary>
    /// Never null; it is compared and hashed ignoring case.
    /// </summary>
    private readonly string _filter;
    /// <summary>
    /// Position axes are kept in hundredths, rounded to the nearest integer.
    /// </summary>
    private readonly int _posX;
    private readonly int _posY;
    private readonly int _posZ;

    /// <summary>
    /// Example: a position x of 1.234 gives 123.4, stored as 123, as does 1.2349, so the two
    /// positions compare equal.
    /// </summary>
    internal MELDARIAType2003Signature(int layer, int dimensionIndex, int localIndex, int count, bool enabled, string filter, Vector3 position)
    {
        _layer = layer;
        _dimensionIndex = dimensionIndex;
        _localIndex = localIndex;
        _count = count;
        _enabled = enabled ? 1 : 0;
        _filter = filter ?? string.Empty;
        _posX = Mathf.RoundToInt(position.x * 100f);
        _posY = Mathf.RoundToInt(position.y * 100f);
        _posZ = Mathf.RoundToInt(position.z * 100f);
    }

    /// <summary>
    /// Like the keys taken from definitions, it holds only layer, dimension, zone and count, so
    /// Enabled, filter and position stay false, empty and zero.
    /// </summary>
    internal static MELDARIAType2003Signature FromEvent(WardenObjectiveEventData e)
        => new(
            (int)e.Layer,
            (int)e.DimensionIndex,
            (int)e.LocalIndex,
            e.Count,
            false,
            string.Empty,
            Vector3.zero
        );

    /// <summary>
    /// Reads all nine inputs. Its key equals a FromEvent key only when Enabled is false or missing,
    /// the filter is empty or missing, and Position is missing or rounds to zero.
    /// </summary>
    internal static MELDARIAType2003Signature FromJson(JsonObject node)
    {
        int layer = ReadInt(node, "Layer", 0);
        int dim = ReadInt(node, "DimensionIndex", 0);
        int local = ReadInt(node, "LocalIndex", 0);
        int count = ReadInt(node, "Count", 0);
        bool enabled = ReadBool(node, "Enabled", false);
        string filter = ReadString(node, "WorldEventObjectFilter", string.Empty);
        Vector3 pos = ReadVector3(node["Position"]);

        return new MELDARIAType2003Signature(layer, dim, local, count, enabled, filter, pos);
    }

    public bool Equals(MELDARIAType2003Signature other)
        => _layer == other._layer
            && _dimensionIndex == other._dimensionIndex
            && _localIndex == other._localIndex
            && _count == other._count
            && _enabled == other._enabled
            && string.Equals(_filter, other._filter, StringComparison.OrdinalIgnoreCase)
            && _posX == other._posX
            && _posY == other._posY
            && _posZ == other._posZ;

    public override bool Equals(object obj)
        => obj is MELDARIAType2003Signature other && Equals(other);

    /// <summary>
    /// Hashes the filter with the same case-insensitive comparison Equals uses, so keys that Equals
    /// treats as equal also share a hash.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(_layer);
        hash.Add(_dimensionIndex);
        hash.Add(_localIndex);
        hash.Add(_count);
        hash.Add(_enabled);
        hash.Add(_filter, StringComparer.OrdinalIgnoreCase);
        hash.Add(_posX);
        hash.Add(_posY);
        hash.Add(_posZ);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Unlike the store's reader, it returns the fallback for a blank string before trying to parse
    /// it; otherwise it accepts integers, numeric strings and names from the three enums in turn.
    /// </summary>
    private static int ReadInt(JsonObject node, string name, int fallback)
    {
        if (!node.TryGetPropertyValue(name, out var value) || value == null) return fallback;

        try
        {
            if (value is JsonValue jv)
            {
                if (jv.TryGetValue<int>(out int i)) return i;
                if (jv.TryGetValue<string>(out string s) && !string.IsNullOrWhiteSpace(s))
                {
                    if (int.TryParse(s, out i)) return i;
                    if (Enum.TryParse<LG_LayerType>(s, true, out LG_LayerType lt)) return (int)lt;
                    if (Enum.TryParse<eDimensionIndex>(s, true, out eDimensionIndex di)) return (int)di;
                    if (Enum.TryParse<eLocalZoneIndex>(s, true, out eLocalZoneIndex lz)) return (int)lz;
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
        if (!node.TryGetPropertyValue(name, out var value) || value == null) return fallback;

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

    /// <summary>
    /// Only a JSON string is accepted; a number or a boolean here gives the fallback.
    /// </summary>
    private static string ReadString(JsonObject node, string name, string fallback)
    {
        if (!node.TryGetPropertyValue(name, out var value) || value == null) return fallback;

        try
        {
            if (value is JsonValue jv && jv.TryGetValue<string>(out string s)) return s ?? fallback;
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// A missing or non-object Position gives zero. Each axis reads the lower-case key first and
    /// uses the upper-case key only when that one is absent or unreadable.
    /// </summary>
    private static Vector3 ReadVector3(JsonNode node)
    {
        if (node is not JsonObject obj) return Vector3.zero;

        float x = ReadFloat(obj, "x", ReadFloat(obj, "X", 0f));
        float y = ReadFloat(obj, "y", ReadFloat(obj, "Y", 0f));
        float z = ReadFloat(obj, "z", ReadFloat(obj, "Z", 0f));
        return new Vector3(x, y, z);
    }

    private static float ReadFloat(JsonObject node, string name, float fallback)
    {
        if (!node.TryGetPropertyValue(name, out var value) || value == null) return fallback;

        try
        {
            if (value is JsonValue jv)
            {
                // A JSON number is tried as float, then as double narrowed to float, before the
                // string form.
                if (jv.TryGetValue<float>(out float f)) return f;
                if (jv.TryGetValue<double>(out double d)) return (float)d;
                // A string is parsed with the invariant culture, so "1.5" reads the same under any
                // system locale.
                if (jv.TryGetValue<string>(out string s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed)) return parsed;
            }
        }
        catch
        {
        }

        return fallback;
    }
}
