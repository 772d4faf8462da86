using System.Text.Json;
using GTFO.API;
using GTFO.API.Utilities;

namespace AldeTor;

/// <summary>
/// Places the current layout's native map objects from NativeMapObjects/&lt;layout id&gt;.json. One
/// session lives from build done to level cleanup; a live edit of that file applies it again.
/// </summary>
internal sealed class TONativeMapObjectManager
{
    public static TONativeMapObjectManager Current { get; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly string _definitionPath = MELDARIAConfigPaths.GetFeaturePath("NativeMapObjects");
    private LiveEditListener? _liveEditListener;
    private TONativeMapObjectSession? _session;
    /// <summary>
    /// The layout being played, or 0 outside a level.
    /// </summary>
    private uint _layoutId;

    /// <summary>
    /// The level hooks are attached the first time Current is touched.
    /// </summary>
    private TONativeMapObjectManager()
    {
        LevelAPI.OnBuildDone += Build;
        LevelAPI.OnLevelCleanup += Cleanup;
    }

    internal void Init()
    {
        Directory.CreateDirectory(_definitionPath);
        // The listener is created only once, even if Init runs again.
        if (_liveEditListener is null)
        {
            _liveEditListener = LiveEdit.CreateListener(_definitionPath, "*.json", false);
            _liveEditListener.FileChanged += FileChanged;
        }
        MELDARIARuntime.Log?.LogMessage($"NativeMapObjects definitions path: '{_definitionPath}'.");
    }

    private void Build()
    {
        Cleanup();
        if (RundownManager.ActiveExpedition is null)
            return;
        _layoutId = RundownManager.ActiveExpedition.LevelLayoutData;
        string file = Path.Combine(_definitionPath, _layoutId + ".json");
        if (File.Exists(file))
            Apply(File.ReadAllText(file), file);
    }

    /// <summary>
    /// Only the file of the layout being played is applied; other files wait for their level.
    /// </summary>
    private void FileChanged(LiveEditEventArgs e)
    {
        if (_layoutId != 0 && string.Equals(Path.GetFileName(e.FullPath), _layoutId + ".json", StringComparison.OrdinalIgnoreCase))
            LiveEdit.TryReadFileContent(e.FullPath, content => Apply(content, e.FullPath));
    }

    /// <summary>
    /// A definition that does not parse or validate places nothing and leaves a running session as
    /// it is.
    /// </summary>
    private void Apply(string content, string file)
    {
        TONativeMapObjectDefinition? definition;
        try
        {
            definition = JsonSerializer.Deserialize<TONativeMapObjectDefinition>(content, JsonOptions);
        }
        catch (JsonException ex)
        {
            MELDARIARuntime.Log?.LogError($"NativeMapObjects '{file}' parse failed: {ex.Message}");
            return;
        }

        string? problem = definition is null ? "definition is null" : TONativeMapObjectValidation.Validate(definition);
        if (problem is not null)
        {
            MELDARIARuntime.Log?.LogError($"NativeMapObjects '{file}' is invalid, nothing placed: {problem}");
            return;
        }

        (_session ??= new TONativeMapObjectSession()).Apply(definition!);
        MELDARIARuntime.Log?.LogMessage($"NativeMapObjects '{file}' applied for LevelLayoutData={_layoutId}: Objects={definition!.Objects!.Count}.");
    }

    private void Cleanup()
    {
        _session?.Dispose();
        _session = null;
        _layoutId = 0;
    }
}
