/*
 * Loads generic per-expedition definitions from JSON files in a feature folder and keeps them
 * keyed by MainLevelLayout. The constructor creates the folder and writes a Template.json only if
 * one is missing. It then deserializes every JSON file under the folder, subdirectories included,
 * and registers a LiveEdit listener so that changed files are parsed again. The initial load and
 * each reload both go through AddDefinitions, so a later file with the same layout replaces an
 * earlier one. Subclasses read the dictionary and can override FileChanged and Init.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExtraObjectiveSetup.BaseClasses;
using ExtraObjectiveSetup.JSON;
using ExtraObjectiveSetup.Utils;
using GameData;
using GTFO.API.Utilities;

namespace AldeTor.MELDARIAPort.Compatibility;

/// <summary>
/// EOS-style generic expedition definition manager adapted for MELDARIA-owned definition storage.
/// Holds one definition per MainLevelLayout. Files are read at construction and re-read on change.
/// </summary>
public abstract class MELDARIAExpeditionDefinitionManager<T>
where T : new()
{
    protected abstract string DEFINITION_NAME { get; }
    protected string DEFINITION_PATH { get; }

    // <MainLevelLayout, Definition>
    protected readonly Dictionary<uint, GenericExpeditionDefinition<T>> definitions = new();

    /// <summary>
    /// Evaluates to 0 when there is no active expedition, so lookups made outside a level use key
    /// 0.
    /// </summary>
    protected uint CurrentMainLevelLayout => RundownManager.ActiveExpedition?.LevelLayoutData ?? 0u;

    protected MELDARIAExpeditionDefinitionManager(string featureName)
    {
        DEFINITION_PATH = MELDARIAConfigPaths.GetFeaturePath(featureName);
        Directory.CreateDirectory(DEFINITION_PATH);

        // Template.json also matches the "*.json" search below, so its default definition is
        // loaded like any other file under whatever MainLevelLayout it carries.
        string templatePath = Path.Combine(DEFINITION_PATH, "Template.json");
        if (!File.Exists(templatePath))
        {
            File.WriteAllText(templatePath, EOSJson.Serialize(new GenericExpeditionDefinition<T>()));
        }

        foreach (string filePath in Directory.EnumerateFiles(DEFINITION_PATH, "*.json", SearchOption.AllDirectories))
        {
            // Each file is parsed inside its own try block, so one malformed file is logged and
            // the remaining files still load.
            try
            {
                AddDefinitions(EOSJson.Deserialize<GenericExpeditionDefinition<T>>(File.ReadAllText(filePath)));
            }
            catch (Exception exception)
            {
                EOSLogger.Error($"MELDARIA definition load failed for '{filePath}': {exception}");
            }
        }

        // The listener is attached only after the initial load, and it covers subdirectories just
        // as the enumeration above does.
        LiveEdit.CreateListener(DEFINITION_PATH, "*.json", true).FileChanged += FileChanged;
    }

    protected virtual void FileChanged(LiveEditEventArgs e)
    {
        EOSLogger.Warning($"LiveEdit File Changed: " + e.FullPath);
        LiveEdit.TryReadFileContent(e.FullPath, content =>
        {
            try
            {
                AddDefinitions(EOSJson.Deserialize<GenericExpeditionDefinition<T>>(content));
            }
            catch (Exception exception)
            {
                EOSLogger.Error($"MELDARIA definition reload failed for '{e.FullPath}': {exception}");
            }
        });
    }

    /// <summary>
    /// A null result from deserialization is ignored, and a duplicate MainLevelLayout overwrites
    /// the stored entry instead of throwing.
    /// </summary>
    private void AddDefinitions(GenericExpeditionDefinition<T>? definition)
    {
        if (definition is null) return;

        definitions[definition.MainLevelLayout] = definition;
    }

    /// <summary>
    /// An empty hook that subclasses can override.
    /// </summary>
    public virtual void Init()
    {


    }
}
