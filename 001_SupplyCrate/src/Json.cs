/*
 * Builds one shared JsonSerializerOptions in a static constructor and uses it for every
 * Deserialize call. The options skip comments, allow trailing commas and match property names
 * case-insensitively. Converters are added for enums as strings, Vector3 and LocalizedText. If the
 * PartialData plugin is loaded, its PersistentIDConverter is found by reflection and added, and
 * PartialDataLoaded is set. Vector3Converter reads either a "(x, y, z)" string or an object with
 * x/y/z keys, and always writes the object form.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SupplyCrate;

internal static class Json {
    public static readonly JsonSerializerOptions Options;
    /// <summary>
    /// This key is looked up in the IL2CPP chainloader's plugin table.
    /// </summary>
    public const string PDATA_GUID = "MTFO.Extension.PartialBlocks";
    public static bool PartialDataLoaded { get; private set; }

    /// <summary>
    /// Returns null when the plugin is not loaded, the type is absent, or anything throws, and it
    /// logs a warning only in the last case.
    /// </summary>
    private static JsonConverter FindPartialDataConverter() {
        try {
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(PDATA_GUID, out var info)) return null;
            var assembly = info?.Instance?.GetType()?.Assembly;
            if (assembly == null) return null;
            Type[] types;
            // If some types fail to load, the ones that did load are still searched.
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // The match uses the simple type name only and creates the converter with its
            // parameterless constructor.
            var type = types.FirstOrDefault(x => x.Name == "PersistentIDConverter");
            return type == null ? null : (JsonConverter)Activator.CreateInstance(type);
        } catch (Exception e) {
            Plugin.L.LogWarning($"PartialData converter not available: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs once, before Options is first used. System.Text.Json picks the first converter in the
    /// list that can handle a type, so the optional PartialData converter is added last.
    /// </summary>
    static Json() {
        Options = new JsonSerializerOptions {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            IncludeFields = false,
            IgnoreReadOnlyProperties = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        Options.Converters.Add(new JsonStringEnumConverter());
        Options.Converters.Add(new Vector3Converter());
        Options.Converters.Add(new GTFO.API.JSON.Converters.LocalizedTextConverter());
        var pdata = FindPartialDataConverter();
        if (pdata != null) {
            Options.Converters.Add(pdata);
            PartialDataLoaded = true;
            Plugin.L.LogInfo("PartialData support enabled");
        }
    }

    public static T Deserialize<T>(string json) {
        return JsonSerializer.Deserialize<T>(json, Options);
    }

    // Custom converter for UnityEngine.Vector3
    private sealed class Vector3Converter : JsonConverter<Vector3> {
        public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            if (reader.TokenType == JsonTokenType.String) {
                // The string "(1, 2.5, -3)" is trimmed to "1, 2.5, -3" and split on commas and
                // spaces with empty entries dropped. That gives three parts parsed with the
                // invariant culture, so '.' is always the decimal point.
                var parts = reader.GetString().Trim('(', ')', ' ').Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) {
                    return new Vector3(x, y, z);
                }
                // Anything other than exactly three parsable numbers throws.
                throw new JsonException("Invalid Vector3: " + reader.GetString());
            }

            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("Vector3 must be an object or string");

            var v = Vector3.zero;
            // Reads pairs until EndObject, and missing axes stay 0. GetSingle runs before the key
            // is checked, so even an unknown key must have a numeric value.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject) {
                // Keys are lowercased, so "X" and "x" both set the x axis.
                var prop = reader.GetString()?.ToLowerInvariant();
                reader.Read();
                var val = reader.GetSingle();
                if (prop == "x") v.x = val;
                else if (prop == "y") v.y = val;
                else if (prop == "z") v.z = val;
            }

            return v;
        }

        public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options) {
            writer.WriteStartObject();
            writer.WriteNumber("x", value.x);
            writer.WriteNumber("y", value.y);
            writer.WriteNumber("z", value.z);
            writer.WriteEndObject();
        }
    }
}
