using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx.Logging;
using GTFO.API.Utilities;

namespace AldeTor;

/// <summary>
/// One JSON document of the native ESC loadout rules. A disabled document is skipped as a whole.
/// </summary>
internal sealed class MELDARIAConfigDocument
{
    public bool Enabled { get; set; } = true;
    public List<MELDARIALevelRule> Levels { get; set; } = new();
}

/// <summary>
/// One rule's "MainLevelLayoutIDs": numbers are layout IDs, strings are PartialData persistent IDs,
/// LevelLayoutDataBlock names or numeric text.
/// </summary>
internal sealed class MELDARIALevelRule
{
    public List<uint> LevelLayoutIDs { get; set; } = new();
    public List<string> LevelLayoutIDStrings { get; set; } = new();
}

/// <summary>
/// Reads every *.json file in the NativeLoadout feature folder, one document per file, in file name
/// order. That order is the order in which MELDARIARuntime tries the documents.
/// </summary>
internal static class MELDARIAJsonConfig
{
    private const string FeatureName = "NativeLoadout";
    private const string ExampleFileName = "NativeLoadout.Example.json";
    private const string ExampleDocument =
        "{\n" +
        "  \"Enabled\": false,\n" +
        "  \"Levels\": [\n" +
        "    {\n" +
        "      \"MainLevelLayoutIDs\": [ 100, \"PartialData persistentID\", \"LevelLayoutDataBlock name\" ]\n" +
        "    }\n" +
        "  ]\n" +
        "}\n";

    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Replaced as a whole on each load, so a reader never sees a half-loaded list.
    /// </summary>
    internal static IReadOnlyList<MELDARIAConfigDocument> Configs { get; private set; } = Array.Empty<MELDARIAConfigDocument>();

    /// <summary>
    /// With init, the folder is created and a disabled example document is written when it holds no
    /// JSON file. A file that cannot be read or parsed is logged and skipped; the others still load.
    /// </summary>
    internal static void LoadOrCreate(ManualLogSource? log, bool init)
    {
        string folder = MELDARIAConfigPaths.GetFeaturePath(FeatureName);
        var configs = new List<MELDARIAConfigDocument>();

        try
        {
            if (init)
            {
                Directory.CreateDirectory(folder);
                if (!Directory.EnumerateFiles(folder, "*.json").Any())
                {
                    File.WriteAllText(Path.Combine(folder, ExampleFileName), ExampleDocument, new UTF8Encoding(false));
                    log?.LogMessage($"MELDARIA native loadout example config written: {Path.Combine(folder, ExampleFileName)}");
                }
            }

            if (Directory.Exists(folder))
            {
                foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        configs.Add(Parse(File.ReadAllText(path, Encoding.UTF8)));
                    }
                    catch (Exception e)
                    {
                        log?.LogWarning($"MELDARIA native loadout config skipped: {path}: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            log?.LogWarning($"MELDARIA native loadout config folder unavailable: {folder}: {e.Message}");
        }

        Configs = configs;
        log?.LogMessage($"MELDARIA native loadout config loaded: {configs.Count} document(s), {configs.Count(c => c.Enabled)} enabled, from {folder}");
    }

    /// <summary>
    /// A change to any JSON file in the folder reloads every document.
    /// </summary>
    internal static void ApplyInstantReloadMode(ManualLogSource? log)
    {
        string folder = MELDARIAConfigPaths.GetFeaturePath(FeatureName);
        Directory.CreateDirectory(folder);
        LiveEdit.CreateListener(folder, "*.json", false).FileChanged += e =>
        {
            log?.LogMessage($"MELDARIA native loadout config changed: {e.FullPath}");
            LoadOrCreate(log, init: false);
        };
    }

    private static MELDARIAConfigDocument Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json, DocumentOptions);
        var config = new MELDARIAConfigDocument();

        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, nameof(MELDARIAConfigDocument.Enabled), StringComparison.OrdinalIgnoreCase))
            {
                config.Enabled = property.Value.GetBoolean();
            }
            else if (string.Equals(property.Name, nameof(MELDARIAConfigDocument.Levels), StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement level in property.Value.EnumerateArray())
                {
                    config.Levels.Add(ParseRule(level));
                }
            }
        }

        return config;
    }

    /// <summary>
    /// Values that are neither a uint nor a string (negative, fractional, null, ...) are ignored.
    /// </summary>
    private static MELDARIALevelRule ParseRule(JsonElement level)
    {
        var rule = new MELDARIALevelRule();
        if (level.ValueKind != JsonValueKind.Object)
        {
            return rule;
        }

        foreach (JsonProperty property in level.EnumerateObject())
        {
            if (!string.Equals(property.Name, "MainLevelLayoutIDs", StringComparison.OrdinalIgnoreCase)
                || property.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (JsonElement id in property.Value.EnumerateArray())
            {
                if (id.ValueKind == JsonValueKind.Number && id.TryGetUInt32(out uint number))
                {
                    rule.LevelLayoutIDs.Add(number);
                }
                else if (id.ValueKind == JsonValueKind.String)
                {
                    rule.LevelLayoutIDStrings.Add(id.GetString()!);
                }
            }
        }

        return rule;
    }

    /// <summary>
    /// Unescapes the body of a JSON string (the text between the quotes); a body that is not valid
    /// JSON is kept as written.
    /// </summary>
    internal static string UnescapeJsonStringForRuntime(string value)
    {
        try
        {
            return JsonSerializer.Deserialize<string>("\"" + value + "\"") ?? string.Empty;
        }
        catch (JsonException)
        {
            return value ?? string.Empty;
        }
    }
}
