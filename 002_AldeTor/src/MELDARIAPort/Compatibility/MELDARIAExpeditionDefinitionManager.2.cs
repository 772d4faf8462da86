using ExtraObjectiveSetup.BaseClasses;
using ExtraObjectiveSetup.JSON;
using ExtraObjectiveSetup.Utils;
using GTFO.API.Utilities;

namespace AldeTor.MELDARIAPort.Compatibility;

/// <summary>
/// EOS-style generic expedition definition manager adapted for MELDARIA-owned definition storage.
/// </summary>
public abstract class MELDARIAExpeditionDefinitionManager<T>
    where T : new()
{
    protected abstract string DEFINITION_NAME { get; }
    protected string DEFINITION_PATH { get; }
    /// <summary>
    /// Is 0 when no expedition is active.
    /// </summary>
    protected uint CurrentMainLevelLayout => RundownManager.ActiveExpedition?.LevelLayoutData ?? 0U;

    /// <summary>
    /// Keyed by MainLevelLayout, so a later file with the same layout replaces the earlier one.
    /// </summary>
    protected readonly Dictionary<uint, GenericExpeditionDefinition<T>> definitions = new();

    protected MELDARIAExpeditionDefinitionManager(string featureName)
    {
        DEFINITION_PATH = MELDARIAConfigPaths.GetFeaturePath(featureName);
        Directory.CreateDirectory(DEFINITION_PATH);

        // Written only when absent, so edits survive restarts. It also matches the *.json scan
        // below and loads like any definition.
        var templatePath = Path.Combine(DEFINITION_PATH, "Template.json");
        if (!File.Exists(templatePath))
        {
            File.WriteAllText(templatePath, EOSJson.Serialize(new GenericExpeditionDefinition<T>()));
        }

        foreach (var path in Directory.EnumerateFiles(DEFINITION_PATH, "*.json", SearchOption.AllDirectories))
        {
            // A file that fails to parse is logged and skipped, so the remaining files still load.
            try
            {
                AddDefinitions(EOSJson.Deserialize<GenericExpeditionDefinition<T>>(File.ReadAllText(path)));
            }
            catch (Exception e)
            {
                EOSLogger.Error($"MELDARIA definition load failed for '{path}': {e}");
            }
        }

        LiveEdit.CreateListener(DEFINITION_PATH, "*.json", true).FileChanged += FileChanged;
    }

    protected virtual void FileChanged(LiveEditEventArgs e)
    {
        EOSLogger.Warning("LiveEdit File Changed: " + e.FullPath);
        // A reload replaces only the entry for the changed file's layout.
        LiveEdit.TryReadFileContent(e.FullPath, content =>
        {
            try
            {
                AddDefinitions(EOSJson.Deserialize<GenericExpeditionDefinition<T>>(content));
            }
            catch (Exception ex)
            {
                EOSLogger.Error($"MELDARIA definition reload failed for '{e.FullPath}': {ex}");
            }
        });
    }

    private void AddDefinitions(GenericExpeditionDefinition<T>? definition)
    {
        // Deserializing the literal JSON null yields null, which is ignored.
        if (definition is null)
        {
            return;
        }

        definitions[definition.MainLevelLayout] = definition;
    }

    public virtual void Init()
    {
    }
}
