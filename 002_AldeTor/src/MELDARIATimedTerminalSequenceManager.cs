/*
 * Loads per-level timed terminal sequence definitions from JSON files, builds one runtime per
 * enabled definition when a level finishes building, and drives each runtime's state machine
 * through terminal commands, custom events and a per-frame tick. Definitions are keyed by their
 * resolved main level layout ID. Build picks the entry for the current layout and gives each
 * definition its list position as its runtime index. Every terminal command carries an action key
 * string that routes back through ExecuteCommandEvent to the matching runtime. Only the host
 * changes the replicated state; clients follow it through state callbacks, host clock alignment
 * and replayed display-only events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTFO.API.Extensions;
using UnityEngine;

namespace AldeTor;
internal sealed partial class MELDARIATimedTerminalSequenceManager
{
    /// <summary>
    /// The private constructor makes this the only instance, and creating it registers the level
    /// hooks exactly once.
    /// </summary>
    public static MELDARIATimedTerminalSequenceManager Current { get; } = new();

    private const string DefinitionFolderName = "TimedTerminalSequence";
    /// <summary>
    /// Action names used as the third field of an action key. TryParseActionKey upper-cases the
    /// parsed action, so these must stay upper case to match the switch in ExecuteCommandEvent.
    /// </summary>
    private const string ActionStart = "START";
    private const string ActionConfirm = "CONFIRM";
    private const string ActionVerify = "VERIFY";
    private const string ActionComplete = "COMPLETE";
    /// <summary>
    /// Action kinds sent with BroadcastTimedTerminalSequenceConfirm. Clients replay start, done and
    /// fail events for kinds 1 to 3. Kind 4 matches no replay branch, so it only realigns the
    /// client clock through ReceiveClientConfirm.
    /// </summary>
    private const byte ConfirmStart = 1;
    private const byte ConfirmDone = 2;
    private const byte ConfirmFail = 3;
    private const byte ConfirmValidation = 4;
    /// <summary>
    /// First field of every action key; parsing compares it ignoring case.
    /// </summary>
    private const string HashPrefix = "TTS";
    private readonly string _definitionPath = MELDARIAConfigPaths.GetFeaturePath(DefinitionFolderName);
    /// <summary>
    /// Definitions keyed by resolved main level layout ID. A later file that resolves to the same
    /// ID replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>> _definitions = new();
    /// <summary>
    /// Runtimes keyed by runtime index, which is the definition's position in its file's
    /// Definitions list; emptied by Clear.
    /// </summary>
    private readonly Dictionary<int, MELDARIATimedTerminalSequenceRuntime> _runtimes = new();
    /// <summary>
    /// Maps the StableHash of each registered action key back to the key string. Zero hashes are
    /// never stored, and when two keys share a hash the first one registered keeps it.
    /// </summary>
    private readonly Dictionary<int, string> _filterByHash = new();
    private GTFO.API.Utilities.LiveEditListener? _liveEditListener;
    private MELDARIATimedTerminalSequenceDriver? _driver;

    /// <summary>
    /// Clear runs both before a new build and at level cleanup, and Build also clears first, so
    /// runtimes from one level never carry over into the next.
    /// </summary>
    private MELDARIATimedTerminalSequenceManager()
    {
        GTFO.API.LevelAPI.OnBuildDone += Build;
        GTFO.API.LevelAPI.OnBuildStart += Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += Clear;
    }

    /// <summary>
    /// Must run before levels are built: until ReloadDefinitionsFromDisk fills _definitions, Build
    /// finds no entry and creates nothing. The null check stops a repeated call from attaching a
    /// second LiveEdit listener. Any exception is logged, and whatever state was reached before it
    /// is kept.
    /// </summary>
    internal void Init()
    {
        try
        {
            EnsureDefinitionPath();
            ReloadDefinitionsFromDisk();
            if (_liveEditListener == null)
            {
                // Watches the folder for changed json files. FileChanged re-reads only the changed
                // file and merges it into _definitions; runtimes already built for the current
                // level stay as they are until the next Build.
                _liveEditListener = GTFO.API.Utilities.LiveEdit.CreateListener(_definitionPath, "*.json", true);
                _liveEditListener.FileChanged += FileChanged;
            }
            _driver = MELDARIATimedTerminalSequenceDriver.Ensure();
            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence definitions path: '{_definitionPath}'.");
        }
        catch (Exception e)
        {
            MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Init failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Recovers an action key from its StableHash, using only the keys Build registered for the
    /// current level; after Clear every lookup returns false.
    /// </summary>
    internal bool TryGetWorldEventObjectFilterByHash(int hash, out string filter)
        => _filterByHash.TryGetValue(hash, out filter!);

    /// <summary>
    /// Client entry point for a host broadcast. It aligns the runtime's clock with the host before
    /// replaying events, so the HUD countdown measures against the host's deadline. Unknown
    /// indices, such as those arriving after Clear, are ignored, and on the host both calls return
    /// at once.
    /// </summary>
    internal void ReceiveClientConfirm(int runtimeIndex, int round, byte actionKind, int messageId, float hostClockTime, float hostDeadline)
    {
        if (!_runtimes.TryGetValue(runtimeIndex, out var runtime))
            return;

        runtime.ApplyHostClock(hostClockTime, hostDeadline);
        runtime.ReceiveClientConfirm(round, actionKind, messageId);
    }

    internal void ToggleFromEvent(GameData.WardenObjectiveEventData eventData)
    {
        // Continues only when the proxy approves running the event as host. Every event entry
        // point below uses the same gate, except the timer adjustment, which checks SNet.IsMaster
        // directly.
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_ToggleTimedTerminalSequence, eventData))
            return;

        // The runtime index comes from the index field of an
        // action key such as "TTS:2:START:0" when the filter parses, otherwise eventData.Count.
        var index = TryParseActionKey(eventData.WorldEventObjectFilter, out var runtimeIndex, out _, out _)
            ? runtimeIndex
            : eventData.Count;

        if (TryGetRuntime(index, out var runtime))
            runtime.SetEnabled(eventData.Enabled);
    }

    /// <summary>
    /// Uses the same index resolution as ToggleFromEvent. The runtime restarts the timer of its
    /// current round in InProgress without replaying start events.
    /// </summary>
    internal void ResetRoundFromEvent(GameData.WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_ResetTimedTerminalSequenceRound, eventData))
            return;

        var index = TryParseActionKey(eventData.WorldEventObjectFilter, out var runtimeIndex, out _, out _)
            ? runtimeIndex
            : eventData.Count;

        if (TryGetRuntime(index, out var runtime))
            runtime.ResetCurrentRound();
    }

    /// <summary>
    /// Forces the sequence to Finished from whatever state it is in, after running the current
    /// round's done events.
    /// </summary>
    internal void CompleteFromEvent(GameData.WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_CompleteTimedTerminalSequence, eventData))
            return;

        var index = TryParseActionKey(eventData.WorldEventObjectFilter, out var runtimeIndex, out _, out _)
            ? runtimeIndex
            : eventData.Count;

        if (TryGetRuntime(index, out var runtime))
            runtime.CompleteSequence();
    }

    /// <summary>
    /// Host-only. eventData.Duration is a signed number of seconds added to the remaining time.
    /// Only the first runtime found in InProgress or AwaitingConfirmation is adjusted; with two
    /// active sequences the other one keeps its deadline.
    /// </summary>
    internal void AdjustActiveTimerFromEvent(GameData.WardenObjectiveEventData eventData)
    {
        if (!SNetwork.SNet.IsMaster)
            return;

        // The message ID drawn here is used only in the log line below.
        var messageId = MELDARIANetworkEventProxy.NextMessageId();
        MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence Type 2011 host trigger accepted. MessageId={messageId}, Duration={eventData.Duration:0.###}.");

        foreach (var runtime in _runtimes.Values)
        {
            if (runtime.TryAdjustActiveTimer(eventData.Duration))
                return;
        }

        MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence timer adjustment ignored because no sequence is currently active. Delta={eventData.Duration:0.###}.");
    }

    /// <summary>
    /// Hands the event to the first runtime whose current round expects a custom verify or custom
    /// confirm in its present status. Runtimes waiting for a typed terminal command do not consume
    /// it.
    /// </summary>
    internal void ExecuteCustomValidationEvent(GameData.WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCustomValidation, eventData))
            return;

        foreach (var runtime in _runtimes.Values)
        {
            if (runtime.TryExecuteCustomValidation())
                return;
        }

        MELDARIARuntime.Log?.LogWarning("TimedTerminalSequence custom validation ignored because no sequence is currently in progress.");
    }

    /// <summary>
    /// Handles the command events built by MakeCommandEvent, whose WorldEventObjectFilter is an
    /// action key. Example: "TTS:0:VERIFY:2" calls VerifyRound(2) on runtime 0, which acts only if
    /// round 2 is the round in progress.
    /// </summary>
    internal void ExecuteCommandEvent(GameData.WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCommand, eventData))
            return;

        if (!TryParseActionKey(eventData.WorldEventObjectFilter, out var runtimeIndex, out var action, out var round))
        {
            MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence command ignored because action key is invalid: '{eventData.WorldEventObjectFilter}'.");
            return;
        }

        if (!TryGetRuntime(runtimeIndex, out var runtime))
            return;

        // Actions other than the four constants fall through the switch and are ignored without a
        // log entry. The round field matters only for VERIFY.
        switch (action)
        {
            case ActionStart:
                runtime.StartFromCommand();
                break;
            case ActionConfirm:
                runtime.ConfirmCurrentRound();
                break;
            case ActionVerify:
                runtime.VerifyRound(round);
                break;
            case ActionComplete:
                runtime.CompleteSequence();
                break;
        }
    }

    /// <summary>
    /// Ticks every runtime. Deadline checks happen inside the runtime tick, so a sequence can fail
    /// on time only while this keeps being called.
    /// </summary>
    internal void Tick()
    {
        foreach (var runtime in _runtimes.Values)
            runtime.Tick();
    }

    /// <summary>
    /// Creates the folder if needed and writes Template.json only when it is absent, so an edited
    /// template is never overwritten. The template is itself a json file in the folder and is
    /// loaded like any other definition.
    /// </summary>
    private void EnsureDefinitionPath()
    {
        Directory.CreateDirectory(_definitionPath);
        var templatePath = Path.Combine(_definitionPath, "Template.json");
        if (File.Exists(templatePath))
            return;

        File.WriteAllText(templatePath, CreateTemplateJson());
        MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence template generated: '{templatePath}'.");
    }

    /// <summary>
    /// Re-reads the changed file and merges it into the live table. A parse failure is only logged,
    /// and the existing entry for that layout stays.
    /// </summary>
    private void FileChanged(GTFO.API.Utilities.LiveEditEventArgs e)
    {
        MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence LiveEdit file changed: '{e.FullPath}'.");
        GTFO.API.Utilities.LiveEdit.TryReadFileContent(e.FullPath, content =>
        {
            if (TryDeserializeDefinition(content, e.FullPath, out var mainLevelLayout, out var conf) && conf != null)
                AddDefinitions(mainLevelLayout, conf, e.FullPath);
        });
    }

    /// <summary>
    /// Loads into a fresh dictionary and then replaces _definitions, so layouts whose files were
    /// removed or no longer parse drop out. Files are visited in the enumeration order of the
    /// folder and its subfolders; when two files resolve to the same layout, the later one wins and
    /// a message is logged.
    /// </summary>
    private void ReloadDefinitionsFromDisk()
    {
        var loadedDefinitions = new Dictionary<uint, ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>>();
        var loadedFiles = 0;
        var failedFiles = 0;

        foreach (var file in Directory.EnumerateFiles(_definitionPath, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var content = File.ReadAllText(file);
                // A file that lacks a resolvable layout or deserializes to null counts as failed
                // and is skipped; a read exception counts the same way.
                if (!TryDeserializeDefinition(content, file, out var mainLevelLayout, out var conf) || conf == null)
                {
                    failedFiles++;
                    continue;
                }

                AddDefinitions(loadedDefinitions, mainLevelLayout, conf, file);
                loadedFiles++;
            }
            catch (Exception e)
            {
                failedFiles++;
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config load failed for '{file}': {e.GetType().Name}: {e.Message}");
            }
        }

        _definitions.Clear();
        foreach (var kvp in loadedDefinitions)
            _definitions[kvp.Key] = kvp.Value;

        var loadedLayoutText = loadedDefinitions.Count == 0
            ? "<none>"
            : string.Join(",", loadedDefinitions.Keys.OrderBy(id => id));
        MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence config reload complete. FilesLoaded={loadedFiles}, FilesFailed={failedFiles}, MainLevelLayouts={loadedLayoutText}.");
    }

    /// <summary>
    /// Live-edit path: merges straight into the active table rather than into a staging dictionary.
    /// </summary>
    private void AddDefinitions(uint mainLevelLayout, ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition> conf, string file)
    {
        AddDefinitions(_definitions, mainLevelLayout, conf, file);
    }

    private static void AddDefinitions(Dictionary<uint, ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>> target, uint mainLevelLayout, ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition> conf, string file)
    {
        // Overwrites the deserialized layout with the resolved numeric ID, so a definition written
        // with a layout name is stored under its number.
        conf.MainLevelLayout = mainLevelLayout;
        if (target.ContainsKey(mainLevelLayout))
            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence config reload replaced MainLevelLayout {mainLevelLayout} from file '{file}'.");
        target[mainLevelLayout] = conf;
    }

    /// <summary>
    /// Parses in two passes. JsonDocument, which accepts comments and trailing commas, finds and
    /// resolves MainLevelLayout; the root is then rewritten with numeric IDs and deserialized by
    /// EOSJson. Every failure is logged with the file path and returns false, with conf null and
    /// the layout 0.
    /// </summary>
    private static bool TryDeserializeDefinition(string content, string file, out uint mainLevelLayout, out ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>? conf)
    {
        mainLevelLayout = 0;
        conf = null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(content, new System.Text.Json.JsonDocumentOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });

            var root = document.RootElement;
            // Roots that are arrays or scalars are rejected before any property lookup.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config '{file}' root must be an object.");
                return false;
            }

            // The layout key is matched ignoring case, so "mainlevellayout" is accepted here;
            // RewriteConfigForDeserialize writes it back under the exact property name.
            if (!TryGetPropertyCaseInsensitive(root, nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout), out var mainLevelLayoutElement))
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config '{file}' is missing {nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout)}.");
                return false;
            }

            if (!TryResolveMainLevelLayout(mainLevelLayoutElement, out mainLevelLayout, out var resolvedBy))
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config '{file}' {nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout)} could not be resolved: {mainLevelLayoutElement}.");
                return false;
            }

            // The rewritten JSON carries numeric layout and chained puzzle IDs even when the file
            // used names, and has null or zero CommandDesc entries blanked.
            var rewrittenJson = RewriteConfigForDeserialize(root, mainLevelLayout);
            conf = ExtraObjectiveSetup.JSON.EOSJson.Deserialize<ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>>(rewrittenJson);
            if (conf == null)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config '{file}' deserialized to null.");
                return false;
            }

            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence config '{file}' {nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout)} resolved as {mainLevelLayout} ({resolvedBy}).");
            return true;
        }
        catch (Exception e)
        {
            MELDARIARuntime.Log?.LogError($"TimedTerminalSequence config '{file}' parse failed: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Tries, in order: a JSON number, a numeric string, the MTFO partial data resolver, and a
    /// LevelLayoutDataBlock name lookup. resolvedBy records which step matched, for the log.
    /// Example: 12 resolves as numeric, "12" as numeric-string, and "Layout-T-L1" from the template
    /// goes on to the name resolvers. The last two steps treat a result of 0 as failure, while the
    /// first two accept a literal 0.
    /// </summary>
    private static bool TryResolveMainLevelLayout(System.Text.Json.JsonElement element, out uint id, out string resolvedBy)
    {
        id = 0;
        resolvedBy = string.Empty;

        if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetUInt32(out id))
        {
            resolvedBy = "numeric";
            return true;
        }

        // Non-string values that TryGetUInt32 rejects, such as true or -5, are tried as their raw
        // JSON text. -5 then fails the uint parse and reaches the name resolvers.
        var text = element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.ToString();
        text = text.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (uint.TryParse(text, out id))
        {
            resolvedBy = "numeric-string";
            return true;
        }

        if (MTFOPartialDataIdResolver.TryResolve(text, out id) && id != 0)
        {
            resolvedBy = "mtfo-partialdata:" + text;
            return true;
        }

        try
        {
            // HasBlock is checked first, so a missing name returns false without calling
            // GetBlockID. Exceptions from the datablock lookup are logged throttled and treated as
            // unresolved.
            if (GameData.GameDataBlockBase<GameData.LevelLayoutDataBlock>.HasBlock(text))
            {
                id = GameData.GameDataBlockBase<GameData.LevelLayoutDataBlock>.GetBlockID(text);
                resolvedBy = "level-layout-datablock:" + text;
                return id != 0;
            }
        }
        catch (Exception e)
        {
            MELDARIARuntime.LogThrottled($"TimedTerminalSequence could not resolve MainLevelLayout '{text}' via LevelLayoutDataBlock: {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Gives other config loaders the same resolution order, so layout names resolve the same way
    /// across features.
    /// </summary>
    internal static bool TryResolveMainLevelLayoutForExternalConfig(System.Text.Json.JsonElement element, out uint id, out string resolvedBy)
        => TryResolveMainLevelLayout(element, out id, out resolvedBy);

    /// <summary>
    /// Returns the first property whose name matches ignoring case. Later properties with the same
    /// name in a different casing are not seen.
    /// </summary>
    private static bool TryGetPropertyCaseInsensitive(System.Text.Json.JsonElement element, string propertyName, out System.Text.Json.JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Copies the root object property by property into compact JSON. Every property whose name
    /// matches MainLevelLayout ignoring case is replaced by the numeric ID under the exact name;
    /// all other properties go through WriteConfigProperty.
    /// </summary>
    private static string RewriteConfigForDeserialize(System.Text.Json.JsonElement root, uint mainLevelLayout)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout), StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteNumber(nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.MainLevelLayout), mainLevelLayout);
                    continue;
                }

                WriteConfigProperty(writer, property);
            }
            writer.WriteEndObject();
        }

        // The inner using block disposes the writer before ToArray; disposing flushes its buffered
        // output into the stream.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Only a property named exactly Definitions, compared by the case-sensitive NameEquals and
    /// holding an array, has its object entries rewritten. Any other casing or shape is copied
    /// unchanged.
    /// </summary>
    private static void WriteConfigProperty(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonProperty property)
    {
        if (property.NameEquals(nameof(ExtraObjectiveSetup.BaseClasses.GenericExpeditionDefinition<MELDARIATimedTerminalSequenceDefinition>.Definitions))
            && property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            writer.WritePropertyName(property.Name);
            writer.WriteStartArray();
            foreach (var definition in property.Value.EnumerateArray())
            {
                if (definition.ValueKind == System.Text.Json.JsonValueKind.Object)
                    WriteDefinitionObject(writer, definition);
                else
                    definition.WriteTo(writer);
            }
            writer.WriteEndArray();
            return;
        }

        property.WriteTo(writer);
    }

    /// <summary>
    /// Within one definition, rewrites the CommandDesc values, each RoundOverrides object and
    /// ChainedPuzzleToStart, all matched by exact property name; everything else is copied
    /// verbatim. A ChainedPuzzleToStart that cannot be resolved is left as written.
    /// </summary>
    private static void WriteDefinitionObject(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement definition)
    {
        writer.WriteStartObject();
        foreach (var property in definition.EnumerateObject())
        {
            if (property.NameEquals(nameof(MELDARIATimedTerminalSequenceDefinition.CommandDesc)) && property.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                writer.WritePropertyName(property.Name);
                writer.WriteStartObject();
                foreach (var descProperty in property.Value.EnumerateObject())
                    WriteCommandDescValue(writer, descProperty);
                writer.WriteEndObject();
                continue;
            }

            if (property.NameEquals(nameof(MELDARIATimedTerminalSequenceDefinition.RoundOverrides)) && property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                writer.WritePropertyName(property.Name);
                writer.WriteStartArray();
                foreach (var roundOverride in property.Value.EnumerateArray())
                {
                    if (roundOverride.ValueKind == System.Text.Json.JsonValueKind.Object)
                        WriteRoundOverrideObject(writer, roundOverride);
                    else
                        roundOverride.WriteTo(writer);
                }
                writer.WriteEndArray();
                continue;
            }

            if (property.NameEquals(nameof(MELDARIATimedTerminalSequenceDefinition.ChainedPuzzleToStart))
                && TryResolveUIntValue(property.Value, out var startPuzzleId))
            {
                writer.WriteNumber(property.Name, startPuzzleId);
                continue;
            }

            property.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resolves ChainedPuzzleToEndRound to a number inside one round override. Other override
    /// fields, including the event lists, are copied verbatim.
    /// </summary>
    private static void WriteRoundOverrideObject(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement roundOverride)
    {
        writer.WriteStartObject();
        foreach (var property in roundOverride.EnumerateObject())
        {
            if (property.NameEquals(nameof(MELDARIATimedTerminalRoundOverride.ChainedPuzzleToEndRound))
                && TryResolveUIntValue(property.Value, out var endPuzzleId))
            {
                writer.WriteNumber(property.Name, endPuzzleId);
                continue;
            }

            property.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Works like TryResolveMainLevelLayout without the LevelLayoutDataBlock step: a number, a
    /// numeric string, or an MTFO partial data name with a non-zero result. Example: " 42 " trims
    /// to 42. A blank value returns false, and the caller keeps the original value.
    /// </summary>
    private static bool TryResolveUIntValue(System.Text.Json.JsonElement element, out uint id)
    {
        id = 0;
        if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetUInt32(out id))
            return true;

        var text = element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.ToString();
        text = text.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return uint.TryParse(text, out id) || (MTFOPartialDataIdResolver.TryResolve(text, out id) && id != 0);
    }

    /// <summary>
    /// Writes one CommandDesc entry, turning null and numeric zero into an empty string.
    /// FormatCommandDesc then returns empty, and CreateCommandDescription falls back to the command
    /// text. Non-zero numbers and strings are copied as they are.
    /// </summary>
    private static void WriteCommandDescValue(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonProperty property)
    {
        writer.WritePropertyName(property.Name);
        if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            writer.WriteStringValue(string.Empty);
            return;
        }

        // Math.Abs(numeric) < double.Epsilon holds only for 0 and -0, so values like 0.5 or 1 pass
        // through as numbers.
        if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Number
            && property.Value.TryGetDouble(out var numeric)
            && Math.Abs(numeric) < double.Epsilon)
        {
            writer.WriteStringValue(string.Empty);
            return;
        }

        property.Value.WriteTo(writer);
    }

    /// <summary>
    /// Template written by EnsureDefinitionPath. A TimePerRound or TimeForConfirmation of -1 in
    /// RoundOverrides means the definition-level value applies, because the runtime uses only
    /// override values of zero or more. A chained puzzle ID of 0 makes CreateChainedPuzzle return
    /// no puzzle.
    /// </summary>
    private static string CreateTemplateJson() =>
        """
        {
          "MainLevelLayout": "Layout-T-L1",
          "Definitions": [
            {
              "Enabled": true,
              "DimensionIndex": "Reality",
              "LayerType": "MainLayer",
              "LocalIndex": "Zone_0",
              "InstanceIndex": 0,
              "NumberOfRounds": 4,
              "NumberOfTerminals": 5,
              "TimePerRound": 100.0,
              "TimeForConfirmation": 15.0,
              "AllowRepeatReceiverTerminal": false,
              "ChainedPuzzleToStart": 0,
              "StartCommand": "INIT_TIMED_SEQUENCE",
              "ConfirmCommand": "CONFIRM_TIMED_CONNECTION",
              "VerifyCommand": "VERIFY_TIMED_CONNECTION",
              "CommandDesc": {
                "Start": "Start timed terminal sequence.",
                "Confirm": "Confirm the current timed connection.",
                "Verify": "Verify timed connection round {Round}."
              },
              "ReceiverTerminalPools": [
                {
                  "Index": 0,
                  "PickMode": "Random",
                  "Terminals": [
                    {
                      "DimensionIndex": "Reality",
                      "LayerType": "MainLayer",
                      "LocalIndex": "Zone_0",
                      "InstanceIndex": 0,
                      "EventsOnSelected": []
                    }
                  ]
                }
              ],
              "RoundOverrides": [
                {
                  "RoundIndex": 0,
                  "VerificationType": "TerminalCommand",
                  "ReceiverTerminalPoolIndex": 0,
                  "ChainedPuzzleToEndRound": 0,
                  "TimePerRound": -1.0,
                  "TimeForConfirmation": -1.0,
                  "EventsOnSequenceStart": [],
                  "EventsOnSequenceDone": [],
                  "EventsOnSequenceFail": []
                }
              ],
              "EventsOnSequenceStart": [],
              "EventsOnSequenceDone": [],
              "EventsOnSequenceFail": [],
              "HudText": {
                "RoundStarted": "Input <color=orange>[{VerifyCommand}]</color> on {ReceiverTerminal} to perform <color=orange>[timed verification]</color>.",
                "ConfirmationRequired": "Return to {SourceTerminal} and input <color=orange>[{ConfirmCommand}]</color> to complete <color=orange>[timed verification]</color>.",
                "TimeRemaining": "Time remaining: [TIMER]",
                "SequenceFailed": "<color=red>Sequence failed</color> - restart initialization sequence on source terminal.",
                "SequenceComplete": "All timed terminal sequences completed."
              }
            }
          ]
        }

        """;

    /// <summary>
    /// Runs when the level build finishes. Each definition gets RuntimeIndex equal to its list
    /// position, disabled ones included, so indices and action keys do not shift when a definition
    /// is switched off. Only the entry for the current level's layout is built.
    /// </summary>
    private void Build()
    {
        Clear();

        var currentMainLevelLayout = MELDARIARuntime.GetCurrentLevelLayoutId();
        if (!_definitions.TryGetValue(currentMainLevelLayout, out var conf))
            return;

        for (var i = 0; i < conf.Definitions.Count; i++)
        {
            var def = conf.Definitions[i];
            def.RuntimeIndex = i;
            if (def.Enabled)
                Build(def);
        }
    }

    /// <summary>
    /// Builds one runtime: source terminal, receivers, commands and replicator. Any failure before
    /// the runtime is stored leaves no entry for that index, so events and commands naming it log
    /// not found. Action keys are registered only after Setup succeeds.
    /// </summary>
    private void Build(MELDARIATimedTerminalSequenceDefinition def)
    {
        try
        {
            if (_runtimes.ContainsKey(def.RuntimeIndex))
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={def.RuntimeIndex} duplicated. Skipping duplicate definition.");
                return;
            }

            var source = ResolveTerminal(def, $"source Index={def.RuntimeIndex}");
            if (source == null)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={def.RuntimeIndex} source terminal not found at ({def.DimensionIndex}, {def.LayerType}, {def.LocalIndex}, {def.InstanceIndex}).");
                return;
            }

            var receivers = SelectReceivers(def);
            if (receivers.Count <= 0)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={def.RuntimeIndex} has no receiver terminals.");
                return;
            }

            var runtime = new MELDARIATimedTerminalSequenceRuntime(def, source, receivers, this);
            if (!runtime.Setup())
                return;

            _runtimes[def.RuntimeIndex] = runtime;
            // Registers START, CONFIRM and COMPLETE with round 0, plus one VERIFY key per round.
            // Example: index 1 with 3 rounds registers TTS:1:START:0, TTS:1:CONFIRM:0,
            // TTS:1:COMPLETE:0, and TTS:1:VERIFY:0 through TTS:1:VERIFY:2.
            RegisterFilter(MakeActionKey(def.RuntimeIndex, ActionStart, 0));
            RegisterFilter(MakeActionKey(def.RuntimeIndex, ActionConfirm, 0));
            RegisterFilter(MakeActionKey(def.RuntimeIndex, ActionComplete, 0));
            for (var round = 0; round < def.NumberOfRounds; round++)
                RegisterFilter(MakeActionKey(def.RuntimeIndex, ActionVerify, round));

            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence build Index={def.RuntimeIndex}: Source={source.PublicName}, Rounds={def.NumberOfRounds}, Receivers={receivers.Count}.");
        }
        catch (Exception e)
        {
            MELDARIARuntime.Log?.LogError($"TimedTerminalSequence build failed Index={def.RuntimeIndex}: {e.GetType().Name}: {e.Message}");
        }
    }

    private void RegisterFilter(string filter)
    {
        var hash = MELDARIANetworkEventProxy.StableHash(filter);
        if (hash != 0 && !_filterByHash.ContainsKey(hash))
            _filterByHash[hash] = filter;
    }

    /// <summary>
    /// Logs an error for unknown indices, which include indices whose build failed or was skipped.
    /// </summary>
    private bool TryGetRuntime(int index, out MELDARIATimedTerminalSequenceRuntime runtime)
    {
        if (_runtimes.TryGetValue(index, out runtime!))
            return true;

        MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={index} not found.");
        return false;
    }

    /// <summary>
    /// One receiver chosen for a round, with its own copy of the pool entry's EventsOnSelected so
    /// the runtime never shares the config's list.
    /// </summary>
    private sealed class MELDARIATimedTerminalReceiverSelection
    {
        public LevelGeneration.LG_ComputerTerminal? Terminal { get; set; }
        public List<GameData.WardenObjectiveEventData> EventsOnSelected { get; set; } = new();
    }

    /// <summary>
    /// Chooses one receiver per round, and at least one even when NumberOfRounds is 0. Each round
    /// uses the pool named by its override's ReceiverTerminalPoolIndex, falling back to pool index
    /// 0, then to the first pool. Unless AllowRepeatReceiverTerminal is set, terminals chosen in
    /// earlier rounds are dropped; if that leaves nothing, the previous round's receiver is reused.
    /// A round with no pool, no candidates and no previous pick is skipped, so the list can be
    /// shorter than the round count.
    /// </summary>
    private List<MELDARIATimedTerminalReceiverSelection> SelectReceivers(MELDARIATimedTerminalSequenceDefinition def)
    {
        var selections = new List<MELDARIATimedTerminalReceiverSelection>();
        var usedPointers = new HashSet<IntPtr>();
        var roundCount = Math.Max(1, def.NumberOfRounds);

        for (var round = 0; round < roundCount; round++)
        {
            var roundOverride = GetRoundOverride(def, round);
            var poolIndex = roundOverride?.ReceiverTerminalPoolIndex ?? 0;
            var pool = def.ReceiverTerminalPools.FirstOrDefault(p => p.Index == poolIndex)
                       ?? def.ReceiverTerminalPools.FirstOrDefault();
            if (pool == null)
                continue;

            var candidates = new List<MELDARIATimedTerminalReceiverSelection>();
            foreach (var terminalRef in pool.Terminals)
            {
                var terminal = ResolveTerminal(terminalRef, $"receiver Index={def.RuntimeIndex} pool={poolIndex} round={round}");
                if (terminal == null)
                {
                    MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence Index={def.RuntimeIndex} receiver terminal not found at ({terminalRef.DimensionIndex}, {terminalRef.LayerType}, {terminalRef.LocalIndex}, {terminalRef.InstanceIndex}).");
                    continue;
                }

                if (!def.AllowRepeatReceiverTerminal && usedPointers.Contains(terminal.Pointer))
                    continue;

                candidates.Add(new MELDARIATimedTerminalReceiverSelection
                {
                    Terminal = terminal,
                    EventsOnSelected = terminalRef.EventsOnSelected == null
                        ? new List<GameData.WardenObjectiveEventData>()
                        : new List<GameData.WardenObjectiveEventData>(terminalRef.EventsOnSelected),
                });
            }

            if (candidates.Count <= 0)
                candidates = selections.Count > 0 ? [selections[^1]] : [];

            if (candidates.Count <= 0)
                continue;

            // Sequential cycles: round 5 with 3 candidates picks 5 % 3 = 2. RoundIndex clamps:
            // round 5 with 3 candidates picks 2, and round 1 picks 1. Any other mode, such as
            // Random in the template, draws from SessionSeedRandom with a fixed label.
            var pickedIndex = pool.PickMode switch
            {
                MELDARIATimedTerminalPickMode.Sequential => round % candidates.Count,
                MELDARIATimedTerminalPickMode.RoundIndex => Math.Min(round, candidates.Count - 1),
                _ => LevelGeneration.Builder.SessionSeedRandom.Range(0, candidates.Count, "MELDARIA_TIMED_TERMINAL_SEQUENCE"),
            };

            var picked = candidates[pickedIndex];
            selections.Add(picked);
            // The pointer of the picked terminal is recorded, even for a reused fallback, so later
            // rounds exclude it when repeats are off.
            usedPointers.Add(picked.Terminal!.Pointer);
        }

        return selections;
    }

    /// <summary>
    /// Looks the terminal up only at the exact dimension, layer, zone and instance. On a miss it
    /// logs the terminals that do exist in that zone, which helps correct InstanceIndex.
    /// </summary>
    private static LevelGeneration.LG_ComputerTerminal? ResolveTerminal(MELDARIATimedTerminalReference terminalRef, string context)
    {
        try
        {
            if (TryGetTerminalInZone(terminalRef.DimensionIndex, terminalRef.LayerType, terminalRef.LocalIndex, terminalRef.InstanceIndex, out var exactConfiguredTerminal))
                return exactConfiguredTerminal;

            MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence {context}: terminal not found at exact configured address {DescribeTerminalRef(terminalRef)}. No cross-layer fallback will be used. Available terminals in configured zone: {DescribeConfiguredZoneTerminalCandidates(terminalRef)}");
            return null;
        }
        catch (Exception e)
        {
            MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence terminal lookup failed for {DescribeTerminalRef(terminalRef)}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// InstanceIndex is a position in the zone's TerminalsSpawnedInZone list. Negative or
    /// out-of-range values and null entries return false. Example: a zone with two terminals
    /// accepts only 0 and 1.
    /// </summary>
    private static bool TryGetTerminalInZone(eDimensionIndex dimension, LevelGeneration.LG_LayerType layer, GameData.eLocalZoneIndex localIndex, int instanceIndex, out LevelGeneration.LG_ComputerTerminal terminal)
    {
        terminal = null!;
        try
        {
            if (!LevelGeneration.Builder.CurrentFloor.TryGetZoneByLocalIndex(dimension, layer, localIndex, out var zone)
                || zone == null)
            {
                return false;
            }

            if (instanceIndex < 0 || instanceIndex >= zone.TerminalsSpawnedInZone.Count)
                return false;

            terminal = zone.TerminalsSpawnedInZone[instanceIndex]!;
            return terminal != null;
        }
        catch
        {
            terminal = null!;
            return false;
        }
    }

    private static string DescribeTerminalRef(MELDARIATimedTerminalReference terminalRef)
        => $"({terminalRef.DimensionIndex}, {terminalRef.LayerType}, {terminalRef.LocalIndex}, {terminalRef.InstanceIndex})";

    /// <summary>
    /// Produces entries such as (Reality, MainLayer, Zone_0, 1)=name joined by semicolons for the
    /// miss log, or a marker when the zone is absent, has no terminals, or the lookup throws.
    /// </summary>
    private static string DescribeConfiguredZoneTerminalCandidates(MELDARIATimedTerminalReference terminalRef)
    {
        var candidates = new List<string>();
        try
        {
            if (!LevelGeneration.Builder.CurrentFloor.TryGetZoneByLocalIndex(terminalRef.DimensionIndex, terminalRef.LayerType, terminalRef.LocalIndex, out var zone)
                || zone == null)
            {
                return "<configured zone not found>";
            }

            var count = zone.TerminalsSpawnedInZone.Count;
            if (count <= 0)
                return $"({terminalRef.DimensionIndex}, {terminalRef.LayerType}, {terminalRef.LocalIndex}) terminals=0";

            for (var i = 0; i < count; i++)
            {
                var terminal = zone.TerminalsSpawnedInZone[i];
                var name = terminal == null ? "<null>" : terminal.PublicName;
                candidates.Add($"({terminalRef.DimensionIndex}, {terminalRef.LayerType}, {terminalRef.LocalIndex}, {i})={name}");
            }
        }
        catch (Exception e)
        {
            return "<lookup failed: " + e.GetType().Name + ">";
        }

        return candidates.Count == 0 ? "<none>" : string.Join("; ", candidates);
    }

    /// <summary>
    /// Returns the first override whose RoundIndex equals the round; later overrides for the same
    /// round are ignored. Null makes every per-round lookup fall back to the definition.
    /// </summary>
    private static MELDARIATimedTerminalRoundOverride? GetRoundOverride(MELDARIATimedTerminalSequenceDefinition def, int round)
        => def.RoundOverrides.FirstOrDefault(r => r.RoundIndex == round);

    /// <summary>
    /// Builds keys of the form TTS:index:action:round, for example TTS:0:START:0.
    /// </summary>
    internal static string MakeActionKey(int index, string action, int round)
        => $"{HashPrefix}:{index}:{action}:{round}";

    /// <summary>
    /// Accepts exactly four colon-separated parts, a TTS prefix in any case, and integer index and
    /// round. Example: "tts:2:verify:1" gives index 2, action VERIFY and round 1. "TTS:2:VERIFY" or
    /// "TTS:x:START:0" return false with the outputs at their reset values.
    /// </summary>
    internal static bool TryParseActionKey(string? key, out int index, out string action, out int round)
    {
        index = 0;
        action = string.Empty;
        round = 0;

        if (string.IsNullOrWhiteSpace(key))
            return false;

        var parts = key!.Split(':');
        if (parts.Length != 4 || !string.Equals(parts[0], HashPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!int.TryParse(parts[1], out index) || !int.TryParse(parts[3], out round))
            return false;

        action = parts[2].ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Lets each runtime release its replicator and puzzle references, which turns its host-side
    /// methods into no-ops, before both tables are emptied.
    /// </summary>
    private void Clear()
    {
        foreach (var runtime in _runtimes.Values)
            runtime.Cleanup();

        _runtimes.Clear();
        _filterByHash.Clear();
    }

    private sealed partial class MELDARIATimedTerminalSequenceRuntime
    {
        private readonly MELDARIATimedTerminalSequenceDefinition _def;
        private readonly LevelGeneration.LG_ComputerTerminal _sourceTerminal;
        /// <summary>
        /// _receivers and _receiverSelectedEvents are parallel lists built from the same
        /// selections, so index i of each refers to the same pick.
        /// </summary>
        private readonly List<LevelGeneration.LG_ComputerTerminal> _receivers;
        private readonly List<List<GameData.WardenObjectiveEventData>> _receiverSelectedEvents;
        /// <summary>
        /// Counter raised by SetState on a status, round or deadline change. It travels in the
        /// replicated state, so the HUD can tell a new phase from a plain refresh.
        /// </summary>
        private int _phaseId;
        private readonly MELDARIATimedTerminalSequenceManager _manager;
        private FloLib.Networks.Replications.StateReplicator<MELDARIATimedTerminalSequenceSyncState>? _replicator;
        private ChainedPuzzles.ChainedPuzzleInstance? _startChainedPuzzle;
        /// <summary>
        /// Slots assigned by AddCommand on the source terminal. The matching _has flag stays false
        /// when a command could not be added, and visibility refreshes then keep that slot hidden.
        /// </summary>
        private LevelGeneration.TERM_Command _startCommandSlot;
        private bool _hasStartCommand;
        private LevelGeneration.TERM_Command _confirmCommandSlot;
        private bool _hasConfirmCommand;
        /// <summary>
        /// Last status and round passed to ScheduleCommandVisibilityRefresh. They are reapplied on
        /// each host tick while the frame counter is above zero.
        /// </summary>
        private int _pendingVisibilityRefreshFrames;
        private MELDARIATimedTerminalSequenceStatus _pendingVisibilityStatus;
        private int _pendingVisibilityRound;
        /// <summary>
        /// Snapshot taken when an event disables a running sequence: status, clamped round and
        /// remaining seconds, restored by a later enable.
        /// </summary>
        private bool _hasEventDisableResumeSnapshot;
        private MELDARIATimedTerminalSequenceStatus _eventDisableResumeStatus;
        private int _eventDisableResumeRound;
        private float _eventDisableResumeRemainingTime;
        /// <summary>
        /// _hudRegistered tracks whether this runtime's message is currently set on the interaction
        /// layer. _hudRound is the clamped round the HUD text is formatted for. _hudHideAtTime is a
        /// SyncTime at which a status message disappears, with 0 meaning never.
        /// </summary>
        private bool _hudRegistered;
        private bool _hudVisible;
        private int _hudRound;
        private float _nextHudUpdateTime;
        private float _hudHideAtTime;
        /// <summary>
        /// During timed phases the text is reformatted at most every 0.25 s while the timer bar
        /// moves every tick. Completed and failed messages stay for 10 and 5 seconds.
        /// </summary>
        private const float HudTextRefreshInterval = 0.25f;
        private const float CompletedHudVisibleSeconds = 10f;
        private const float FailedHudVisibleSeconds = 5f;
        private const int HudPriority = 900;
        /// <summary>
        /// Keys of the form messageId:round:actionKind for broadcasts this client has already
        /// handled, so a repeated delivery does not replay events twice.
        /// </summary>
        private readonly HashSet<string> _receivedConfirmKeys = new(StringComparer.Ordinal);
        private float _clientClockOffset;

        /// <summary>
        /// Time base for all deadlines. The host uses Clock.Time and a client adds the offset
        /// measured in ApplyHostClock, so host-written deadlines compare correctly on both.
        /// Example: host clock 500 and client clock 498 give an offset of 2, and a deadline of 560
        /// shows 58 s left on both once the client clock reads 500.
        /// </summary>
        private float SyncTime => Clock.Time + (SNetwork.SNet.IsMaster ? 0f : _clientClockOffset);
        /// <summary>
        /// Client-only: stores host clock minus local clock from the latest broadcast; the host
        /// returns at once. hostDeadline is used only in the log.
        /// </summary>
        internal void ApplyHostClock(float hostClockTime, float hostDeadline)
        {
            if (SNetwork.SNet.IsMaster)
                return;

            _clientClockOffset = hostClockTime - Clock.Time;
            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence client clock aligned. Offset={_clientClockOffset:0.000}, HostDeadline={hostDeadline:0.000}.");
        }
        /// <summary>
        /// Starts at -1, which differs from the replicated PhaseId, so the first refresh always
        /// re-registers the message.
        /// </summary>
        private int _hudPhaseId = -1;
        /// <summary>
        /// _endRoundChainedPuzzles maps a round to the scan that must be solved after confirmation.
        /// _verifyCommandSlots holds one entry per round whose verify command was added, in round
        /// order, and may list the same terminal and slot more than once.
        /// </summary>
        private readonly Dictionary<int, ChainedPuzzles.ChainedPuzzleInstance> _endRoundChainedPuzzles = new();
        private readonly List<(LevelGeneration.LG_ComputerTerminal Terminal, LevelGeneration.TERM_Command Slot)> _verifyCommandSlots = new();
        /// <summary>
        /// _hudHeader and _hudBody hold the last formatted texts, _hudMessage holds what was last
        /// passed to SetMessage so redundant sets can be skipped, and _hudMainTemplate holds the
        /// unformatted header template.
        /// </summary>
        private string _hudHeader = string.Empty;
        private string _hudBody = string.Empty;
        private string _hudMessage = string.Empty;
        private string _hudMainTemplate = string.Empty;

        /// <summary>
        /// Copies the selections into parallel lists. A null EventsOnSelected becomes an empty
        /// list, so later lookups never return null.
        /// </summary>
        internal MELDARIATimedTerminalSequenceRuntime(MELDARIATimedTerminalSequenceDefinition def, LevelGeneration.LG_ComputerTerminal sourceTerminal, List<MELDARIATimedTerminalReceiverSelection> receiverSelections, MELDARIATimedTerminalSequenceManager manager)
        {
            _def = def;
            _sourceTerminal = sourceTerminal;
            _receivers = receiverSelections.ConvertAll(selection => selection.Terminal!);
            _receiverSelectedEvents = receiverSelections.ConvertAll(selection => selection.EventsOnSelected ?? new List<GameData.WardenObjectiveEventData>());
            _manager = manager;
        }

        /// <summary>
        /// Ensures CommandDesc exists and that the verify and confirm commands are set and
        /// distinct. An empty VerifyCommand, or one equal to the default confirm text, becomes
        /// VERIFY_TIMED_CONNECTION; an empty ConfirmCommand, or one equal to the default verify
        /// text, becomes CONFIRM_TIMED_CONNECTION. This changes the loaded definition itself, so
        /// the change persists for later builds from the same config.
        /// </summary>
        private void NormalizeCommands()
        {
            _def.CommandDesc ??= new MELDARIATimedTerminalCommandDesc();
            if (string.IsNullOrWhiteSpace(_def.VerifyCommand)
                || string.Equals(_def.VerifyCommand.Trim(), "CONFIRM_TIMED_CONNECTION", StringComparison.OrdinalIgnoreCase))
            {
                MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence Index={_def.RuntimeIndex}: VerifyCommand was empty or used the confirm command; normalized to VERIFY_TIMED_CONNECTION.");
                _def.VerifyCommand = "VERIFY_TIMED_CONNECTION";
            }

            if (string.IsNullOrWhiteSpace(_def.ConfirmCommand)
                || string.Equals(_def.ConfirmCommand.Trim(), "VERIFY_TIMED_CONNECTION", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(_def.ConfirmCommand?.Trim(), "VERIFY_TIMED_CONNECTION", StringComparison.OrdinalIgnoreCase))
                    MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence Index={_def.RuntimeIndex}: ConfirmCommand used old default VERIFY_TIMED_CONNECTION; upgraded to CONFIRM_TIMED_CONNECTION. Update the config file to remove this warning.");
                _def.ConfirmCommand = "CONFIRM_TIMED_CONNECTION";
            }
        }

        /// <summary>
        /// Order matters: commands are normalized before they are added, and added before the
        /// replicator exists. A false return means the manager stores no runtime, although the
        /// commands added here stay on the terminals. On success, the initial Waiting state is
        /// applied to command visibility at once and again over the following host ticks.
        /// </summary>
        internal bool Setup()
        {
            NormalizeCommands();
            BuildChainedPuzzles();
            AddSourceCommands();
            AddReceiverCommands();

            var replicatorId = ExtraObjectiveSetup.EOSNetworking.AllotReplicatorID();
            if (replicatorId == 0)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex} could not allocate StateReplicator id after commands were added.");
                return false;
            }

            // Initial state: Waiting at round 0 with no deadline; PhaseId keeps its default.
            var initial = new MELDARIATimedTerminalSequenceSyncState
            {
                Status = MELDARIATimedTerminalSequenceStatus.Waiting,
                CurrentRound = 0,
                ReceiverTerminalIndex = 0,
                Deadline = 0f,
            };
            _replicator = MELDARIAStateReplicatorCompat.Create(
                replicatorId,
                initial,
                FloLib.Networks.Replications.LifeTimeType.Session,
                $"TimedTerminalSequence Index={_def.RuntimeIndex}");

            if (_replicator == null)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex} could not create StateReplicator after commands were added. Commands will remain registered but the sequence cannot run until network state is available.");
                return false;
            }

            // OnStateChanged is the path by which replicated state changes reach command
            // visibility and the HUD on this peer.
            _replicator.OnStateChanged += OnStateChanged;

            RefreshCommandVisibility(MELDARIATimedTerminalSequenceStatus.Waiting, 0);
            ScheduleCommandVisibilityRefresh(MELDARIATimedTerminalSequenceStatus.Waiting, 0);
            return true;
        }

        /// <summary>
        /// Returns null for block ID 0, for a missing ChainedPuzzleDataBlock, for a terminal
        /// without a spawn node or scan anchor, or when creation throws. The puzzle is placed at
        /// the terminal's scan alignment transform, in the terminal's area.
        /// </summary>
        private ChainedPuzzles.ChainedPuzzleInstance? CreateChainedPuzzle(uint puzzleBlockId, LevelGeneration.LG_ComputerTerminal terminal, string context)
        {
            if (puzzleBlockId == 0)
                return null;

            var puzzleData = GameData.GameDataBlockBase<GameData.ChainedPuzzleDataBlock>.GetBlock(puzzleBlockId);
            if (puzzleData == null)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex} {context}: ChainedPuzzleDataBlock {puzzleBlockId} not found.");
                return null;
            }

            if (terminal == null || terminal.SpawnNode == null || terminal.m_wardenObjectiveSecurityScanAlign == null)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex} {context}: terminal anchor not available on {terminal?.PublicName ?? "<null>"}.");
                return null;
            }

            try
            {
                return ChainedPuzzles.ChainedPuzzleManager.CreatePuzzleInstance(
                    puzzleData,
                    terminal.SpawnNode.m_area,
                    terminal.m_wardenObjectiveSecurityScanAlign.position,
                    terminal.m_wardenObjectiveSecurityScanAlign);
            }
            catch (Exception e)
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex} {context}: chained puzzle creation failed for {puzzleBlockId}: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Host-only handler for the start scan. It starts the stored round only while the status
        /// is still Waiting or Failed, so a late solve after the sequence has begun is ignored.
        /// After a failure this restarts the failed round, not round 0.
        /// </summary>
        private void OnStartChainedPuzzleSolved()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.Waiting && state.Status != MELDARIATimedTerminalSequenceStatus.Failed)
                return;

            MELDARIARuntime.Log?.LogDebug($"TimedTerminalSequence Index={_def.RuntimeIndex}: start chained puzzle solved for round {state.CurrentRound}; starting sequence and resetting puzzle for reuse.");
            Start(state.CurrentRound);
        }

        /// <summary>
        /// Host-only handler for a round's end scan. It acts only while that same round awaits
        /// confirmation. When the round has a scan, done events and the Done broadcast run here
        /// instead of in ConfirmCurrentRound; the last round finishes the sequence and any other
        /// round moves to Waiting for the next one. The confirmation deadline keeps running during
        /// the scan, so Tick can fail the round first.
        /// </summary>
        private void OnEndRoundChainedPuzzleSolved(int round)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation || state.CurrentRound != round)
                return;

            ClearEventDisableResumeSnapshot();
            ExecuteRoundEvents(GetDoneEvents(round));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, round, ConfirmDone, _replicator?.State.Deadline ?? 0f);
            if (round >= _def.NumberOfRounds - 1)
            {
                SetState(MELDARIATimedTerminalSequenceStatus.Finished, round, 0f);
                ShowStatusHud(round, _def.HudText.SequenceComplete, CompletedHudVisibleSeconds);
            }
            else
            {
                var nextRound = round + 1;
                SetState(MELDARIATimedTerminalSequenceStatus.Waiting, nextRound, 0f);
                SetHudVisible(false);
            }
        }

        /// <summary>
        /// Applied on every state change, recalls included. Command visibility and HUD follow the
        /// new state; isRecall and oldState are not consulted.
        /// </summary>
        private void OnStateChanged(MELDARIATimedTerminalSequenceSyncState oldState, MELDARIATimedTerminalSequenceSyncState newState, bool isRecall)
        {
            RefreshCommandVisibility(newState.Status, newState.CurrentRound);
            ApplyStatePresentation(newState);
        }

        /// <summary>
        /// Replays display-only events on a client for a state transition. InProgress replays the
        /// round's start and receiver events; Waiting or Finished after AwaitingConfirmation
        /// replays the previous round's done events; Failed replays fail events. The host, recalls
        /// and updates that keep both status and round are skipped.
        /// </summary>
        private void ReplayClientDisplayEvents(MELDARIATimedTerminalSequenceSyncState oldState, MELDARIATimedTerminalSequenceSyncState newState, bool isRecall)
        {
            if (SNetwork.SNet.IsMaster || isRecall || (oldState.Status == newState.Status && oldState.CurrentRound == newState.CurrentRound))
                return;

            try
            {
                if (newState.Status == MELDARIATimedTerminalSequenceStatus.InProgress)
                {
                    ExecuteDisplayOnlyRoundEvents(GetStartEvents(newState.CurrentRound));
                    ExecuteDisplayOnlyRoundEvents(GetSelectedReceiverEvents(newState.CurrentRound));
                }
                else if ((newState.Status == MELDARIATimedTerminalSequenceStatus.Waiting || newState.Status == MELDARIATimedTerminalSequenceStatus.Finished)
                    && oldState.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                {
                    ExecuteDisplayOnlyRoundEvents(GetDoneEvents(oldState.CurrentRound));
                }
                else if (newState.Status == MELDARIATimedTerminalSequenceStatus.Failed)
                {
                    ExecuteDisplayOnlyRoundEvents(GetFailEvents(newState.CurrentRound));
                }
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence client display event replay failed: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Maps status to HUD. Timed phases show a round message with a countdown, Waiting and
        /// Disabled hide it, and Failed and Finished show a status message that hides after 5 or 10
        /// seconds.
        /// </summary>
        private void ApplyStatePresentation(MELDARIATimedTerminalSequenceSyncState state)
        {
            switch (state.Status)
            {
                case MELDARIATimedTerminalSequenceStatus.InProgress:
                    ShowRoundHud(state.CurrentRound, _def.HudText.RoundStarted);
                    break;
                case MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation:
                    ShowRoundHud(state.CurrentRound, _def.HudText.ConfirmationRequired);
                    break;
                case MELDARIATimedTerminalSequenceStatus.Disabled:
                case MELDARIATimedTerminalSequenceStatus.Waiting:
                    SetHudVisible(false);
                    break;
                case MELDARIATimedTerminalSequenceStatus.Failed:
                    ShowStatusHud(state.CurrentRound, _def.HudText.SequenceFailed, FailedHudVisibleSeconds);
                    break;
                case MELDARIATimedTerminalSequenceStatus.Finished:
                    ShowStatusHud(state.CurrentRound, _def.HudText.SequenceComplete, CompletedHudVisibleSeconds);
                    break;
            }
        }

        /// <summary>
        /// Host-only. Disabling snapshots a running phase and moves to Disabled at the same round
        /// with no deadline, which stops Tick from failing it. Enabling restores the snapshot with
        /// the same remaining time counted from now; example: disabled at SyncTime 70 with deadline
        /// 100, enabled at 200, the new deadline is 230. Without a snapshot, enabling resets to
        /// Waiting at round 0, even if the sequence had reached a later round.
        /// </summary>
        internal void SetEnabled(bool enabled)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            if (!enabled)
            {
                var current = _replicator.State;
                CaptureEventDisableResumeSnapshot(current);
                SetState(MELDARIATimedTerminalSequenceStatus.Disabled, current.CurrentRound, 0f);
                SetHudVisible(false);
            }
            else
            {
                if (!TryRestoreEventDisableResumeSnapshot())
                    Reset();
            }
        }

        /// <summary>
        /// Host-only start of a round. It clamps the round into 0 to NumberOfRounds minus 1, hides
        /// the start command, sets InProgress with a deadline of now plus the round's time, then
        /// runs start and receiver-selected events. The broadcast reads the deadline after
        /// SetState, so clients receive the new one. Example: round 7 with 4 rounds starts round 3.
        /// </summary>
        internal void Start(int round)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            ClearEventDisableResumeSnapshot();
            var clampedRound = Mathf.Clamp(round, 0, Math.Max(0, _def.NumberOfRounds - 1));
            SetCommandVisible(_sourceTerminal, _startCommandSlot, false);
            SetState(MELDARIATimedTerminalSequenceStatus.InProgress, clampedRound, SyncTime + GetTimePerRound(clampedRound));
            ExecuteRoundEvents(GetStartEvents(clampedRound));
            ExecuteRoundEvents(GetSelectedReceiverEvents(clampedRound));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, clampedRound, ConfirmStart, _replicator?.State.Deadline ?? 0f);
            ShowRoundHud(clampedRound, _def.HudText.RoundStarted);
        }

        /// <summary>
        /// Client-only replay for a host broadcast, deduplicated by message, round and kind;
        /// example key: 17:2:1. Only events accepted by IsDisplayOnlyEvent run here, while the host
        /// runs the full lists. ConfirmValidation matches no branch.
        /// </summary>
        internal void ReceiveClientConfirm(int round, byte actionKind, int messageId)
        {
            if (SNetwork.SNet.IsMaster)
                return;

            var key = messageId + ":" + round + ":" + actionKind;
            if (!_receivedConfirmKeys.Add(key))
                return;

            if (actionKind == ConfirmStart)
            {
                ExecuteDisplayOnlyRoundEvents(GetStartEvents(round));
                ExecuteDisplayOnlyRoundEvents(GetSelectedReceiverEvents(round));
            }
            else if (actionKind == ConfirmDone)
                ExecuteDisplayOnlyRoundEvents(GetDoneEvents(round));
            else if (actionKind == ConfirmFail)
                ExecuteDisplayOnlyRoundEvents(GetFailEvents(round));
        }

        /// <summary>
        /// Handles the start command on the host in Waiting or Failed. If a start scan exists, it
        /// is activated and the sequence starts from OnStartChainedPuzzleSolved; otherwise it
        /// starts at once at the stored round.
        /// </summary>
        internal void StartFromCommand()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.Waiting && state.Status != MELDARIATimedTerminalSequenceStatus.Failed)
                return;

            if (_startChainedPuzzle != null)
            {
                _startChainedPuzzle.AttemptInteract(ChainedPuzzles.eChainedPuzzleInteraction.Activate);
                return;
            }

            Start(state.CurrentRound);
        }

        /// <summary>
        /// Moves InProgress to AwaitingConfirmation for the current round only. fromCustomEvent
        /// must match the round's verify requirement, so a typed command cannot verify a
        /// custom-event round and a custom event cannot verify a terminal round. The new deadline
        /// is now plus the confirmation time.
        /// </summary>
        internal void VerifyRound(int round, bool fromCustomEvent = false)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.InProgress || state.CurrentRound != round)
                return;

            var verificationType = GetVerificationType(round);
            if (fromCustomEvent != RequiresCustomVerify(verificationType))
                return;

            HideVerifyCommand(round);
            SetState(MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation, round, SyncTime + GetTimeForConfirmation(round));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, round, ConfirmValidation, _replicator?.State.Deadline ?? 0f);
            ShowRoundHud(round, _def.HudText.ConfirmationRequired);
        }

        /// <summary>
        /// Completes the awaiting round on the host, gated like VerifyRound by whether confirm must
        /// come from a custom event. The confirm command is hidden and the snapshot cleared before
        /// any end scan is activated. With a scan the method returns here, and
        /// OnEndRoundChainedPuzzleSolved completes the round.
        /// </summary>
        internal void ConfirmCurrentRound(bool fromCustomEvent = false)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                return;

            var round = state.CurrentRound;
            var verificationType = GetVerificationType(round);
            if (fromCustomEvent != RequiresCustomConfirm(verificationType))
                return;

            ClearEventDisableResumeSnapshot();
            SetCommandVisible(_sourceTerminal, _confirmCommandSlot, false);

            if (_endRoundChainedPuzzles.TryGetValue(round, out var chainedPuzzle) && chainedPuzzle != null)
            {
                chainedPuzzle.AttemptInteract(ChainedPuzzles.eChainedPuzzleInteraction.Activate);
                return;
            }

            ExecuteRoundEvents(GetDoneEvents(round));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, round, ConfirmDone, _replicator?.State.Deadline ?? 0f);
            // Only the last round, NumberOfRounds minus 1, finishes the sequence. Example: with 4
            // rounds, confirming round 3 finishes, while confirming round 1 moves to Waiting at
            // round 2 and shows the start command again.
            if (round >= _def.NumberOfRounds - 1)
            {
                SetState(MELDARIATimedTerminalSequenceStatus.Finished, round, 0f);
                ShowStatusHud(round, _def.HudText.SequenceComplete, CompletedHudVisibleSeconds);
            }
            else
            {
                var nextRound = round + 1;
                SetState(MELDARIATimedTerminalSequenceStatus.Waiting, nextRound, 0f);
                SetHudVisible(false);
            }
        }

        /// <summary>
        /// Routes a custom validation to verify or confirm, depending on status and the round's
        /// type. It returns false when this runtime is in neither matching state, so the manager
        /// tries the next runtime. CustomEvent needs the event for both steps,
        /// CustomEventNotConfirm only for verify, CustomEventNotVerify only for confirm, and
        /// TerminalCommand for neither.
        /// </summary>
        internal bool TryExecuteCustomValidation()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return false;

            var state = _replicator.State;
            var type = GetVerificationType(state.CurrentRound);
            if (state.Status == MELDARIATimedTerminalSequenceStatus.InProgress && RequiresCustomVerify(type))
            {
                VerifyRound(state.CurrentRound, true);
                return true;
            }

            if (state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation && RequiresCustomConfirm(type))
            {
                ConfirmCurrentRound(true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shifts the active deadline by deltaSeconds while leaving at least 0.01 s. Example:
        /// deadline 100 at SyncTime 90 with delta -15 gives max(0.01, 10 - 15) = 0.01 and a
        /// deadline of 90.01, so the next tick fails the round; delta +20 gives deadline 120.
        /// </summary>
        internal bool TryAdjustActiveTimer(float deltaSeconds)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return false;

            var state = _replicator.State;
            if (state.Status != MELDARIATimedTerminalSequenceStatus.InProgress && state.Status != MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                return false;

            var oldRemaining = Mathf.Max(0.01f, state.Deadline - SyncTime);
            var newRemaining = Mathf.Max(0.01f, oldRemaining + deltaSeconds);
            var newDeadline = SyncTime + newRemaining;
            SetState(state.Status, state.CurrentRound, newDeadline);
            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence Index={_def.RuntimeIndex} timer adjusted by {deltaSeconds:0.###}s. Remaining={newRemaining:0.###}s.");
            return true;
        }

        /// <summary>
        /// Runs the current round's fail events, broadcasts them and sets Failed at the same round.
        /// Failed shows the start command again, so players retry that round.
        /// </summary>
        internal void FailCurrentRound()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var round = Mathf.Clamp(_replicator.State.CurrentRound, 0, Math.Max(0, _def.NumberOfRounds - 1));
            ClearEventDisableResumeSnapshot();
            ExecuteRoundEvents(GetFailEvents(round));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, round, ConfirmFail, _replicator?.State.Deadline ?? 0f);
            SetState(MELDARIATimedTerminalSequenceStatus.Failed, round, 0f);
            ShowStatusHud(round, _def.HudText.SequenceFailed, FailedHudVisibleSeconds);
        }

        /// <summary>
        /// Returns to Waiting at round 0 with no deadline and discards any disable snapshot;
        /// SetState shows the start command again.
        /// </summary>
        internal void Reset()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            ClearEventDisableResumeSnapshot();
            SetState(MELDARIATimedTerminalSequenceStatus.Waiting, 0, 0f);
            SetHudVisible(false);
        }

        /// <summary>
        /// Restarts the current round's timer in InProgress from any status, including Waiting or
        /// Finished. It runs no start or receiver events and sends no broadcast.
        /// </summary>
        internal void ResetCurrentRound()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var round = Mathf.Clamp(_replicator.State.CurrentRound, 0, Math.Max(0, _def.NumberOfRounds - 1));
            ClearEventDisableResumeSnapshot();
            SetState(MELDARIATimedTerminalSequenceStatus.InProgress, round, SyncTime + GetTimePerRound(round));
            ShowRoundHud(round, _def.HudText.RoundStarted);
        }

        /// <summary>
        /// Forces Finished at the clamped current round after running and broadcasting that round's
        /// done events; works from any status.
        /// </summary>
        internal void CompleteSequence()
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var round = Mathf.Clamp(_replicator.State.CurrentRound, 0, Math.Max(0, _def.NumberOfRounds - 1));
            ClearEventDisableResumeSnapshot();
            ExecuteRoundEvents(GetDoneEvents(round));
            MELDARIANetworkEventProxy.BroadcastTimedTerminalSequenceConfirm(_def.RuntimeIndex, round, ConfirmDone, _replicator?.State.Deadline ?? 0f);
            SetState(MELDARIATimedTerminalSequenceStatus.Finished, round, 0f);
            ShowStatusHud(round, _def.HudText.SequenceComplete, CompletedHudVisibleSeconds);
        }

        /// <summary>
        /// When the status is already Disabled, the earlier snapshot is kept, so a second disable
        /// cannot overwrite the running phase with Disabled. Non-timed states clear the snapshot.
        /// Remaining time has a floor of 0.01 s, so a phase caught at its deadline resumes with a
        /// moment left.
        /// </summary>
        private void CaptureEventDisableResumeSnapshot(MELDARIATimedTerminalSequenceSyncState state)
        {
            if (state.Status == MELDARIATimedTerminalSequenceStatus.Disabled)
                return;

            if (state.Status != MELDARIATimedTerminalSequenceStatus.InProgress
                && state.Status != MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
            {
                ClearEventDisableResumeSnapshot();
                return;
            }

            _hasEventDisableResumeSnapshot = true;
            _eventDisableResumeStatus = state.Status;
            _eventDisableResumeRound = Mathf.Clamp(
                state.CurrentRound,
                0,
                Math.Max(0, _def.NumberOfRounds - 1));
            _eventDisableResumeRemainingTime = state.Deadline > 0f
                ? Mathf.Max(0.01f, state.Deadline - SyncTime)
                : 0f;
        }

        /// <summary>
        /// Recomputes the deadline from the stored remaining time and the current clock. A stored
        /// remaining time of 0 restores a deadline of 0, which Tick never fails. The snapshot is
        /// cleared before SetState, so it cannot be applied twice.
        /// </summary>
        private bool TryRestoreEventDisableResumeSnapshot()
        {
            if (!_hasEventDisableResumeSnapshot)
                return false;

            var resumeStatus = _eventDisableResumeStatus;
            var resumeRound = Mathf.Clamp(
                _eventDisableResumeRound,
                0,
                Math.Max(0, _def.NumberOfRounds - 1));
            var resumeDeadline = _eventDisableResumeRemainingTime > 0f
                ? SyncTime + _eventDisableResumeRemainingTime
                : 0f;

            ClearEventDisableResumeSnapshot();
            SetState(resumeStatus, resumeRound, resumeDeadline);
            return true;
        }

        /// <summary>
        /// Resets every snapshot field. Most host transitions call this, so an old snapshot cannot
        /// bring back a phase that has already ended.
        /// </summary>
        private void ClearEventDisableResumeSnapshot()
        {
            _hasEventDisableResumeSnapshot = false;
            _eventDisableResumeStatus = MELDARIATimedTerminalSequenceStatus.Disabled;
            _eventDisableResumeRound = 0;
            _eventDisableResumeRemainingTime = 0f;
        }

        /// <summary>
        /// Per-frame work. The host reapplies pending command visibility, every peer updates its
        /// HUD, and only the host fails a timed phase once SyncTime reaches the deadline. A
        /// deadline of 0 turns the failure check off.
        /// </summary>
        internal void Tick()
        {
            if (_replicator == null)
                return;

            MELDARIANetworkEventProxy.TickRegistration();
            if (SNetwork.SNet.IsMaster)
                TickVisibilityRefresh();

            TickHudRefresh();

            var state = _replicator.State;
            if (SNetwork.SNet.IsMaster
                && (state.Status == MELDARIATimedTerminalSequenceStatus.InProgress || state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                && state.Deadline > 0f
                && SyncTime >= state.Deadline)
            {
                FailCurrentRound();
            }
        }

        /// <summary>
        /// Drops the replicator, puzzle references and the confirm dedupe set. With _replicator
        /// null, every host action and Tick return early.
        /// </summary>
        internal void Cleanup()
        {
            _replicator = null;
            _startChainedPuzzle = null;
            _endRoundChainedPuzzles.Clear();
            _receivedConfirmKeys.Clear();
        }

        /// <summary>
        /// Adds the start and confirm commands to the source terminal. Both events carry the
        /// runtime index with round 0, and their descriptions format tokens for round 0.
        /// </summary>
        private void AddSourceCommands()
        {
            _hasStartCommand = AddCommand(_sourceTerminal, _def.StartCommand, FormatCommandDesc(_def.CommandDesc.Start, 0), MakeCommandEvent(ActionStart, 0), out _startCommandSlot);
            _hasConfirmCommand = AddCommand(_sourceTerminal, _def.ConfirmCommand, FormatCommandDesc(_def.CommandDesc.Confirm, 0), MakeCommandEvent(ActionConfirm, 0), out _confirmCommandSlot);
        }

        /// <summary>
        /// Adds one verify command per round on that round's receiver, up to the smaller of
        /// NumberOfRounds and the receiver count. When a receiver serves several rounds, later
        /// rounds attach their event to the slot added for the earlier round. One typed command
        /// then fires every round's verify event, and VerifyRound acts only on the current one.
        /// </summary>
        private void AddReceiverCommands()
        {
            _verifyCommandSlots.Clear();
            for (var i = 0; i < _def.NumberOfRounds && i < _receivers.Count; i++)
            {
                var terminal = _receivers[i];
                if (AddCommand(terminal, _def.VerifyCommand, FormatCommandDesc(_def.CommandDesc.Verify, i), MakeCommandEvent(ActionVerify, i), out var slot))
                    _verifyCommandSlots.Add((terminal, slot));
            }
        }

        /// <summary>
        /// Event whose type is the command custom event and whose filter is the action key that
        /// ExecuteCommandEvent parses. Count repeats the runtime index, but the key decides the
        /// target.
        /// </summary>
        private GameData.WardenObjectiveEventData MakeCommandEvent(string action, int round)
            => new()
            {
                Type = (GameData.eWardenObjectiveEventType)MELDARIACustomEventType.MELDARIA_TimedTerminalSequenceCommand,
                Count = _def.RuntimeIndex,
                Enabled = true,
                WorldEventObjectFilter = MELDARIATimedTerminalSequenceManager.MakeActionKey(_def.RuntimeIndex, action, round),
            };

        /// <summary>
        /// Adds or reuses a terminal command. The text is trimmed and upper-cased for display and
        /// looked up in lower case. If the terminal already knows the command, this event is
        /// attached to its slot; if that fails, the method returns false and slot may still hold
        /// the existing slot. Otherwise a free unique slot is taken and the command is registered
        /// with this single event and no output lines.
        /// </summary>
        private bool AddCommand(LevelGeneration.LG_ComputerTerminal terminal, string command, string description, GameData.WardenObjectiveEventData commandEvent, out LevelGeneration.TERM_Command slot)
        {
            slot = LevelGeneration.TERM_Command.None;
            if (terminal == null || string.IsNullOrWhiteSpace(command))
                return false;

            var commandText = command.Trim().ToUpperInvariant();
            var commandTextLower = commandText.ToLowerInvariant();

            if (terminal.m_command.m_commandsPerString.ContainsKey(commandTextLower))
            {
                try
                {
                    slot = terminal.m_command.m_commandsPerString[commandTextLower];
                    if (AttachCommandEvent(terminal, slot, commandEvent))
                    {
                        MELDARIARuntime.Log?.LogDebug($"TimedTerminalSequence Index={_def.RuntimeIndex}: reused existing command '{commandText}' on {terminal.PublicName}.");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence Index={_def.RuntimeIndex}: failed to attach existing command '{commandText}' on {terminal.PublicName}: {e.GetType().Name}: {e.Message}");
                }

                MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence Index={_def.RuntimeIndex}: terminal {terminal.PublicName} already has command '{commandText}'.");
                return false;
            }

            if (!terminal.m_command.TryGetUniqueCommandSlot(ref slot))
            {
                MELDARIARuntime.Log?.LogError($"TimedTerminalSequence Index={_def.RuntimeIndex}: terminal {terminal.PublicName} has no free unique command slot.");
                return false;
            }

            terminal.m_command.AddCommand(
                slot,
                commandText,
                CreateCommandDescription(description, commandText),
                LevelGeneration.TERM_CommandRule.Normal,
                new List<GameData.WardenObjectiveEventData> { commandEvent }.ToIl2Cpp(),
                new List<GameData.TerminalOutput>().ToIl2Cpp());

            MELDARIARuntime.Log?.LogDebug($"TimedTerminalSequence Index={_def.RuntimeIndex}: added command '{commandText}' on {terminal.PublicName} using slot {slot}.");
            return true;
        }

        /// <summary>
        /// A description that resolves to a text ID becomes a localized reference. Otherwise the
        /// raw description is used, or the command text when the description is empty.
        /// </summary>
        private static Localization.LocalizedText CreateCommandDescription(string description, string fallback)
        {
            if (TryResolveCommandDescriptionId(description?.Trim() ?? string.Empty, out var textId))
                return new Localization.LocalizedText { Id = textId, UntranslatedText = null! };

            return new Localization.LocalizedText
            {
                Id = 0,
                UntranslatedText = string.IsNullOrEmpty(description) ? fallback : description,
            };
        }

        /// <summary>
        /// Tries a non-zero numeric string, then an MTFO partial data name, then a TextDataBlock
        /// name; an ID of 0 counts as unresolved. Resolver exceptions are logged throttled and
        /// return false.
        /// </summary>
        private static bool TryResolveCommandDescriptionId(string value, out uint textId)
        {
            textId = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // MTFO TextDataBlock.persistentID and mods
            // that write IDs as strings both enter through this parser.
            if (uint.TryParse(value, out textId) && textId != 0)
                return true;

            try
            {
                if (MTFOPartialDataIdResolver.TryResolve(value, out textId) && textId != 0)
                    return true;

                var textBlock = GameData.GameDataBlockBase<GameData.TextDataBlock>.GetBlock(value);
                if (textBlock != null && textBlock.persistentID != 0)
                {
                    textId = textBlock.persistentID;
                    return true;
                }
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence CommandDesc ID resolver failed for '{value}': {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Adds the command event to the slot's event map. A missing key gets a new list, a null
        /// list is replaced, and an existing list gains the event only if no equal event is already
        /// there.
        /// </summary>
        private static bool AttachCommandEvent(LevelGeneration.LG_ComputerTerminal terminal, LevelGeneration.TERM_Command slot, GameData.WardenObjectiveEventData commandEvent)
        {
            try
            {
                if (terminal.m_command.m_commandEventMap.ContainsKey(slot))
                {
                    var existing = terminal.m_command.m_commandEventMap[slot];
                    if (existing == null)
                        terminal.m_command.m_commandEventMap[slot] = new List<GameData.WardenObjectiveEventData> { commandEvent }.ToIl2Cpp();
                    else
                        AddCommandEventIfMissing(existing, commandEvent);

                    return true;
                }

                terminal.m_command.m_commandEventMap.Add(slot, new List<GameData.WardenObjectiveEventData> { commandEvent }.ToIl2Cpp());
                return true;
            }
            catch (Exception e)
            {
                MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence could not attach event to terminal command slot {slot} on {terminal.PublicName}: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Equality means the same type, count and exact filter string. Adding the same event twice
        /// to one slot keeps a single copy, while verify events for different rounds, whose keys
        /// differ, are all kept.
        /// </summary>
        private static void AddCommandEventIfMissing(Il2CppSystem.Collections.Generic.List<GameData.WardenObjectiveEventData> events, GameData.WardenObjectiveEventData commandEvent)
        {
            for (var i = 0; i < events.Count; i++)
            {
                var existing = events[i];
                if (existing.Type == commandEvent.Type
                    && existing.Count == commandEvent.Count
                    && string.Equals(existing.WorldEventObjectFilter, commandEvent.WorldEventObjectFilter, StringComparison.Ordinal))
                {
                    return;
                }
            }

            events.Add(commandEvent);
        }

        /// <summary>
        /// Derives every command's visibility from status and round. Confirm shows in
        /// AwaitingConfirmation when the round allows a terminal confirm. In InProgress only the
        /// current round's verify command shows, and only when the round allows a terminal verify.
        /// Entries that share a terminal and slot are merged with OR first, so a slot used by
        /// several rounds is not hidden by a later round after an earlier round showed it.
        /// </summary>
        private void RefreshCommandVisibility(MELDARIATimedTerminalSequenceStatus status, int round)
        {
            // 시작 커맨드: Waiting 및 Failed 상태일 때 표시
            var sourceStart = status == MELDARIATimedTerminalSequenceStatus.Waiting || status == MELDARIATimedTerminalSequenceStatus.Failed;

            var verificationType = GetVerificationType(round);
            var sourceConfirm = status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation && AllowsTerminalConfirm(verificationType);

            SetCommandVisible(_sourceTerminal, _startCommandSlot, _hasStartCommand && sourceStart);
            SetCommandVisible(_sourceTerminal, _confirmCommandSlot, _hasConfirmCommand && sourceConfirm);

            var visibleReceivers = new List<(LevelGeneration.LG_ComputerTerminal Terminal, LevelGeneration.TERM_Command Slot, bool Visible)>();
            // Rounds beyond the last verify entry clamp to it. Example: with 3 entries and round
            // 5, the entry at index 2 is the candidate.
            var currentVerifyIndex = Mathf.Clamp(round, 0, Math.Max(0, _verifyCommandSlots.Count - 1));
            for (var i = 0; i < _verifyCommandSlots.Count; i++)
            {
                var entry = _verifyCommandSlots[i];
                var visible = status == MELDARIATimedTerminalSequenceStatus.InProgress
                    && i == currentVerifyIndex
                    && AllowsTerminalVerify(verificationType);
                var existing = visibleReceivers.FindIndex(v => v.Slot == entry.Slot && v.Terminal.Pointer == entry.Terminal.Pointer);
                if (existing >= 0)
                {
                    var tuple = visibleReceivers[existing];
                    visibleReceivers[existing] = (tuple.Terminal, tuple.Slot, tuple.Visible || visible);
                }
                else
                {
                    visibleReceivers.Add((entry.Terminal, entry.Slot, visible));
                }
            }

            foreach (var entry in visibleReceivers)
                SetCommandVisible(entry.Terminal, entry.Slot, entry.Visible);
        }

        /// <summary>
        /// Reads the round override's VerificationType text, ignoring case, spaces, hyphens and
        /// underscores; example: "Custom_Event-Not Confirm" becomes customeventnotconfirm. A
        /// missing override means TerminalCommand, and unknown text also gives TerminalCommand with
        /// a throttled log.
        /// </summary>
        private MELDARIATimedTerminalVerificationType GetVerificationType(int round)
        {
            var text = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round)?.VerificationType ?? "TerminalCommand";
            var normalized = (text ?? string.Empty)
                .Trim()
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .ToLowerInvariant();

            switch (normalized)
            {
                case "terminalcommand":
                    return MELDARIATimedTerminalVerificationType.TerminalCommand;
                case "customevent":
                    return MELDARIATimedTerminalVerificationType.CustomEvent;
                case "customeventnotconfirm":
                    return MELDARIATimedTerminalVerificationType.CustomEventNotConfirm;
                case "customeventnotverify":
                    return MELDARIATimedTerminalVerificationType.CustomEventNotVerify;
            }

            if (!string.IsNullOrWhiteSpace(text) && !string.Equals(text, "TerminalCommand", StringComparison.OrdinalIgnoreCase))
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence Index={_def.RuntimeIndex} round={round}: invalid VerificationType '{text}', using TerminalCommand.");

            return MELDARIATimedTerminalVerificationType.TerminalCommand;
        }

        private static bool RequiresCustomVerify(MELDARIATimedTerminalVerificationType type)
            => type == MELDARIATimedTerminalVerificationType.CustomEvent || type == MELDARIATimedTerminalVerificationType.CustomEventNotConfirm;

        private static bool RequiresCustomConfirm(MELDARIATimedTerminalVerificationType type)
            => type == MELDARIATimedTerminalVerificationType.CustomEvent || type == MELDARIATimedTerminalVerificationType.CustomEventNotVerify;

        private static bool AllowsTerminalVerify(MELDARIATimedTerminalVerificationType type)
            => !RequiresCustomVerify(type);

        private static bool AllowsTerminalConfirm(MELDARIATimedTerminalVerificationType type)
            => !RequiresCustomConfirm(type);

        /// <summary>
        /// Hides the given round's verify command, clamped like RefreshCommandVisibility. With no
        /// verify entries, the clamped index 0 fails the bounds check and nothing happens.
        /// </summary>
        private void HideVerifyCommand(int round)
        {
            var index = Mathf.Clamp(round, 0, Math.Max(0, _verifyCommandSlots.Count - 1));
            if (index >= 0 && index < _verifyCommandSlots.Count)
            {
                var entry = _verifyCommandSlots[index];
                SetCommandVisible(entry.Terminal, entry.Slot, false);
            }
        }

        /// <summary>
        /// Changes visibility in two ways: first directly on the terminal's replicated state
        /// without syncing, with any failure swallowed, then through the terminal's synced show or
        /// hide call. Outer failures are logged throttled.
        /// </summary>
        private static void SetCommandVisible(LevelGeneration.LG_ComputerTerminal terminal, LevelGeneration.TERM_Command slot, bool visible)
        {
            try
            {
                if (terminal == null)
                    return;

                try
                {
                    var replicatorState = terminal.m_stateReplicator.State;
                    if (visible)
                        replicatorState.TryShowCommand(slot);
                    else
                        replicatorState.TryHideCommand(slot);
                    terminal.m_stateReplicator.SetStateUnsynced(replicatorState);
                }
                catch
                {
                }

                if (visible)
                    terminal.TrySyncSetCommandShow(slot);
                else
                    terminal.TrySyncSetCommandHidden(slot);
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence command visibility update failed for {terminal?.PublicName} / {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Host-only write of the replicated state. PhaseId grows when status or round changes, or
        /// when a positive deadline moves by more than 0.05 s; example: a +10 s adjustment raises
        /// it, while writing the same deadline again does not. ReceiverTerminalIndex is the round
        /// clamped into the receiver list. Visibility is applied locally at once and scheduled
        /// again.
        /// </summary>
        private void SetState(MELDARIATimedTerminalSequenceStatus status, int round, float deadline)
        {
            if (_replicator == null || !SNetwork.SNet.IsMaster)
                return;

            var current = _replicator.State;
            if (current.Status != status || current.CurrentRound != round || (deadline > 0f && Mathf.Abs(current.Deadline - deadline) > 0.05f))
                _phaseId++;

            _replicator.SetState(new MELDARIATimedTerminalSequenceSyncState
            {
                Status = status,
                CurrentRound = round,
                ReceiverTerminalIndex = Mathf.Clamp(round, 0, Math.Max(0, _receivers.Count - 1)),
                Deadline = deadline,
                PhaseId = _phaseId,
            });
            RefreshCommandVisibility(status, round);
            ScheduleCommandVisibilityRefresh(status, round);
        }

        /// <summary>
        /// Reapplies the given visibility on each host tick for the next 30 ticks, overwriting any
        /// change made to those slots in between.
        /// </summary>
        private void ScheduleCommandVisibilityRefresh(MELDARIATimedTerminalSequenceStatus status, int round)
        {
            _pendingVisibilityStatus = status;
            _pendingVisibilityRound = round;
            _pendingVisibilityRefreshFrames = 30;
        }

        private void TickVisibilityRefresh()
        {
            if (_pendingVisibilityRefreshFrames <= 0)
                return;

            _pendingVisibilityRefreshFrames--;
            RefreshCommandVisibility(_pendingVisibilityStatus, _pendingVisibilityRound);
        }

        /// <summary>
        /// Override values of 0 or more win, and negative values such as -1 in the template fall
        /// back to the definition. Example: definition 100 and override 45 give 45 s for that
        /// round; override -1 gives 100.
        /// </summary>
        private float GetTimePerRound(int round)
        {
            var overrideValue = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round);
            return overrideValue is { TimePerRound: >= 0f }
                ? overrideValue.TimePerRound
                : _def.TimePerRound;
        }

        /// <summary>
        /// Same rule for the confirmation window. An override of 0 sets the deadline to now, so the
        /// round fails on the next host tick unless it is confirmed first.
        /// </summary>
        private float GetTimeForConfirmation(int round)
        {
            var overrideValue = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round);
            return overrideValue is { TimeForConfirmation: >= 0f }
                ? overrideValue.TimeForConfirmation
                : _def.TimeForConfirmation;
        }

        /// <summary>
        /// An override's event list wins only when it is non-empty. An empty override list falls
        /// back to the definition's list, so an override cannot silence definition events by being
        /// empty.
        /// </summary>
        private List<GameData.WardenObjectiveEventData> GetStartEvents(int round)
        {
            var roundOverride = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round);
            return roundOverride != null && roundOverride.EventsOnSequenceStart.Count > 0 ? roundOverride.EventsOnSequenceStart : _def.EventsOnSequenceStart ?? new List<GameData.WardenObjectiveEventData>();
        }

        /// <summary>
        /// Same fallback rule for done events.
        /// </summary>
        private List<GameData.WardenObjectiveEventData> GetDoneEvents(int round)
        {
            var roundOverride = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round);
            return roundOverride != null && roundOverride.EventsOnSequenceDone.Count > 0 ? roundOverride.EventsOnSequenceDone : _def.EventsOnSequenceDone ?? new List<GameData.WardenObjectiveEventData>();
        }

        /// <summary>
        /// Same fallback rule for fail events.
        /// </summary>
        private List<GameData.WardenObjectiveEventData> GetFailEvents(int round)
        {
            var roundOverride = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round);
            return roundOverride != null && roundOverride.EventsOnSequenceFail.Count > 0 ? roundOverride.EventsOnSequenceFail : _def.EventsOnSequenceFail ?? new List<GameData.WardenObjectiveEventData>();
        }

        /// <summary>
        /// Events configured on the receiver picked for the round. Out-of-range rounds, such as
        /// rounds skipped during selection, get an empty list.
        /// </summary>
        private List<GameData.WardenObjectiveEventData> GetSelectedReceiverEvents(int round)
        {
            if (round < 0 || round >= _receiverSelectedEvents.Count)
                return new List<GameData.WardenObjectiveEventData>();

            return _receiverSelectedEvents[round] ?? new List<GameData.WardenObjectiveEventData>();
        }

        /// <summary>
        /// Runs each event through the game's event executor with no trigger filter. Each event has
        /// its own try block, so one failure does not stop the rest.
        /// </summary>
        private static void ExecuteRoundEvents(List<GameData.WardenObjectiveEventData> events)
        {
            foreach (var e in events)
            {
                try
                {
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(e, GameData.eWardenObjectiveEventTrigger.None, true);
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence nested event failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Client replay filter: only events that IsDisplayOnlyEvent accepts run, and after each
        /// one the timed HUD is restored.
        /// </summary>
        private void ExecuteDisplayOnlyRoundEvents(List<GameData.WardenObjectiveEventData> events)
        {
            foreach (var e in events)
            {
                if (!IsDisplayOnlyEvent(e))
                    continue;

                try
                {
                    ExecuteClientVisibleEvent(e);
                    RestoreTimedHudAfterClientEvent((int)e.Type);
                }
                catch (Exception ex)
                {
                    MELDARIARuntime.Log?.LogWarning($"TimedTerminalSequence client display event failed: Type={e.Type}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Routing order for a display event on a client. Types 20000 and above go straight to the
        /// game executor when IsAwoLoaded is true, so the later checks for 20015 and 20017 apply
        /// only without it. Next, an event with warden intel text shows that text for 5 s; type
        /// 20017 shows its custom HUD title and body; anything else runs through the executor.
        /// </summary>
        private static void ExecuteClientVisibleEvent(GameData.WardenObjectiveEventData eventData)
        {
            var eventType = (int)eventData.Type;
            if (eventType >= 20000 && IsAwoLoaded())
            {
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, GameData.eWardenObjectiveEventTrigger.None, true);
                MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence client routed AWO common event Type={eventType}.");
                return;
            }

            if (eventType == 20015)
            {
                MELDARIARuntime.Log?.LogMessage("TimedTerminalSequence client skipped MultiProgression event Type=20015.");
                return;
            }

            var wardenIntel = MELDARIATextResolver.ResolveObject(ReadObjectMember(eventData, nameof(GameData.WardenObjectiveEventData.WardenIntel)));
            if (!string.IsNullOrWhiteSpace(wardenIntel))
            {
                GuiManager.PlayerLayer.ShowWardenIntel(wardenIntel, 0f, 5f);
                MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence client displayed WardenIntel Type={eventType}: '{wardenIntel}'.");
                return;
            }

            if (eventType == 20017)
            {
                var customHud = ReadObjectMember(eventData, "CustomHudText")
                    ?? ReadObjectMember(eventData, "CustomHud");
                var title = MELDARIATextResolver.ResolveObject(ReadObjectMember(customHud, "Title"));
                var body = MELDARIATextResolver.ResolveObject(ReadObjectMember(customHud, "Body"));
                // With both title and body set, the text is title, newline, body; with only one
                // set, that one is used.
                var customText = string.IsNullOrWhiteSpace(body) ? title : string.IsNullOrWhiteSpace(title) ? body : title + "\n" + body;
                if (!string.IsNullOrWhiteSpace(customText))
                {
                    GuiManager.PlayerLayer.ShowWardenIntel(customText, 0f, 5f);
                    MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence client displayed CustomHudText: '{customText}'.");
                    return;
                }
            }

            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, GameData.eWardenObjectiveEventTrigger.None, true);
            MELDARIARuntime.Log?.LogMessage($"TimedTerminalSequence client executed local event Type={(int)eventData.Type}.");
        }

        /// <summary>
        /// After a client display event during a visible timed phase, re-registers the sequence
        /// message and sets the timer bar again. Type 20018 is left untouched.
        /// </summary>
        private void RestoreTimedHudAfterClientEvent(int eventType)
        {
            if (eventType == 20018)
                return;

            try
            {
                var state = _replicator?.State ?? default;
                if ((state.Status == MELDARIATimedTerminalSequenceStatus.InProgress
                     || state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                    && state.Deadline > 0f
                    && _hudVisible)
                {
                    EnsureMELDARIAHudRegistered(false);
                    UpdateMELDARIAProgressionHudTimerOnly();
                }
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence HUDTime restore failed: {e.Message}");
            }
        }

        /// <summary>
        /// Scans the loaded assemblies on every call for a name containing AdvancedWardenObjective,
        /// a name equal to AWO, or the WardenEventExt type. Any reflection error gives false.
        /// </summary>
        private static bool IsAwoLoaded()
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = asm.GetName().Name ?? string.Empty;
                    if (name.IndexOf("AdvancedWardenObjective", StringComparison.OrdinalIgnoreCase) >= 0
                        || string.Equals(name, "AWO", StringComparison.OrdinalIgnoreCase)
                        || asm.GetType("AWO.Modules.WEE.WardenEventExt", false, false) != null)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reads a public or non-public instance property, then a field of the same name when the
        /// property is absent or returns null. Errors and a null instance give null.
        /// </summary>
        private static object? ReadObjectMember(object? instance, string name)
        {
            if (instance == null)
                return null;

            try
            {
                var property = instance.GetType().GetProperty(
                    name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                return property?.GetValue(instance)
                    ?? instance.GetType().GetField(
                        name,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadStringMember(object? instance, string name)
            => ReadObjectMember(instance, name)?.ToString() ?? string.Empty;

        /// <summary>
        /// Decides whether a client may run an event locally. Accepted are the listed numeric
        /// types, events with warden intel text or a CustomHudText or CustomHud member, types 2 and
        /// 20015, or an enum name that contains one of the listed words once underscores, hyphens
        /// and spaces are removed and it is lower-cased. Clients skip any other event.
        /// </summary>
        private static bool IsDisplayOnlyEvent(GameData.WardenObjectiveEventData e)
        {
            var eventType = (int)e.Type;
            var typeName = (e.Type.ToString() ?? string.Empty)
                .Trim()
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .ToLowerInvariant();

            switch (eventType)
            {
                case 10010:
                case 20007:
                case 20008:
                case 20010:
                case 20011:
                case 20013:
                case 20014:
                case 20015:
                case 20016:
                case 20017:
                case 20018:
                case 20019:
                case 20020:
                case 20026:
                    return true;
            }

            if (!string.IsNullOrWhiteSpace(ReadStringMember(e, nameof(GameData.WardenObjectiveEventData.WardenIntel)))
                || ReadObjectMember(e, "CustomHudText") != null
                || ReadObjectMember(e, "CustomHud") != null)
            {
                return true;
            }

            if (eventType == 2 || eventType == 20015)
                return true;

            return typeName.Contains("wardenintel")
                || typeName.Contains("intel")
                || typeName.Contains("message")
                || typeName.Contains("dialog")
                || typeName.Contains("subtitle")
                || typeName.Contains("text")
                || typeName.Contains("objective")
                || typeName.Contains("progression")
                || typeName.Contains("hud")
                || typeName.Contains("countdown")
                || typeName.Contains("countup")
                || typeName.Contains("dialogue")
                || typeName.Contains("terminalog")
                || typeName.Contains("navmarker")
                || typeName.Contains("shakescreen");
        }

        /// <summary>
        /// Status message with no auto-hide.
        /// </summary>
        private void ShowObjectiveMessage(string text, int round)
            => ShowStatusHud(round, text, 0f);

        /// <summary>
        /// Round HUD: stays until hidden, formats the template for the clamped round, and forces an
        /// immediate refresh that includes the countdown body.
        /// </summary>
        private void ShowRoundHud(int round, string mainTemplate)
        {
            _hudMainTemplate = mainTemplate ?? string.Empty;
            _hudRound = Mathf.Clamp(round, 0, Math.Max(0, _def.NumberOfRounds - 1));
            _hudVisible = true;
            _hudHideAtTime = 0f;
            _nextHudUpdateTime = 0f;
            RefreshMELDARIAProgressionHud(true);
        }

        /// <summary>
        /// Status HUD: shown only when the template has text, hidden after hideAfterSeconds of
        /// SyncTime when that is positive, and refreshed without the countdown body.
        /// </summary>
        private void ShowStatusHud(int round, string statusTemplate, float hideAfterSeconds = 0f)
        {
            _hudMainTemplate = statusTemplate ?? string.Empty;
            _hudRound = Mathf.Clamp(round, 0, Math.Max(0, _def.NumberOfRounds - 1));
            _hudVisible = !string.IsNullOrWhiteSpace(_hudMainTemplate);
            _hudHideAtTime = _hudVisible && hideAfterSeconds > 0f ? SyncTime + hideAfterSeconds : 0f;
            _nextHudUpdateTime = 0f;
            RefreshMELDARIAProgressionHud(true, false);
        }

        /// <summary>
        /// Per-tick HUD work on every peer. Auto-hide is checked first. In a timed phase the bar
        /// updates every tick and the text at most every 0.25 s; outside one, only the throttled
        /// text refresh runs.
        /// </summary>
        private void TickHudRefresh()
        {
            if (!_hudVisible)
                return;

            if (_hudHideAtTime > 0f && SyncTime >= _hudHideAtTime)
            {
                _hudHideAtTime = 0f;
                SetHudVisible(false);
                return;
            }

            var state = _replicator?.State ?? default;
            if ((state.Status == MELDARIATimedTerminalSequenceStatus.InProgress || state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation) && state.Deadline > 0f)
            {
                UpdateMELDARIAProgressionHudTimerOnly();
                if (SyncTime < _nextHudUpdateTime)
                    return;
                RefreshMELDARIAProgressionHud(false, true);
                _nextHudUpdateTime = SyncTime + HudTextRefreshInterval;
                return;
            }

            if (SyncTime < _nextHudUpdateTime)
                return;

            RefreshMELDARIAProgressionHud(false, true);
            _nextHudUpdateTime = SyncTime + HudTextRefreshInterval;
        }

        /// <summary>
        /// Formats the header and the optional countdown body and pushes them when needed. A new
        /// PhaseId clears the registered flag and cached message, so the next push sets the message
        /// again. Without a countdown and without force, unchanged text is not pushed; with a
        /// countdown it is pushed on every call, since the remaining time in the body changes.
        /// </summary>
        private void RefreshMELDARIAProgressionHud(bool force, bool includeTimer = true)
        {
            try
            {
                if (!_hudVisible)
                {
                    RemoveMELDARIAProgressionHud();
                    return;
                }

                var header = Format(_hudMainTemplate, _hudRound);
                var body = string.Empty;

                var state = _replicator?.State ?? default;
                if (_hudPhaseId != state.PhaseId)
                {
                    _hudPhaseId = state.PhaseId;
                    _hudRegistered = false;
                    _hudMessage = string.Empty;
                }
                var includeCountdown = includeTimer
                    && (state.Status == MELDARIATimedTerminalSequenceStatus.InProgress || state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                    && state.Deadline > 0f;

                if (includeCountdown && !string.IsNullOrWhiteSpace(_def.HudText.TimeRemaining))
                    body = Format(_def.HudText.TimeRemaining, _hudRound);

                if (!includeCountdown && !force && _hudRegistered
                    && string.Equals(_hudHeader, header, StringComparison.Ordinal)
                    && string.Equals(_hudBody, body, StringComparison.Ordinal))
                {
                    return;
                }

                // A changed header makes the push count as a blink, which forces SetMessage.
                var forceBodyRebuild = !string.Equals(_hudHeader, header, StringComparison.Ordinal);
                _hudHeader = header;
                _hudBody = body;

                EnsureMELDARIAHudRegistered(forceBodyRebuild || force);
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence AWO-style HUD update failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the game's interaction layer, or null when reading it throws.
        /// </summary>
        private static InteractionGuiLayer? TryGetAWOSpecialHudLayer()
        {
            try
            {
                return GuiManager.InteractionLayer;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Joins header and body with a newline, leaving out whichever one is blank.
        /// </summary>
        private string BuildAWOSpecialHudMessage()
        {
            var header = _hudHeader ?? string.Empty;
            var body = _hudBody ?? string.Empty;
            if (string.IsNullOrWhiteSpace(header))
                return body;
            if (string.IsNullOrWhiteSpace(body))
                return header;
            return header + "\n" + body;
        }

        /// <summary>
        /// Full length of the current timed phase, at least 0.01 s so the timer fraction never
        /// divides by zero, and 0 outside timed phases. The length comes from config, not from the
        /// deadline, so after a timer adjustment the bar is still measured against the configured
        /// length.
        /// </summary>
        private float GetCurrentHudDuration(MELDARIATimedTerminalSequenceSyncState state)
        {
            var round = Mathf.Clamp(state.CurrentRound, 0, Math.Max(0, _def.NumberOfRounds - 1));
            return state.Status switch
            {
                MELDARIATimedTerminalSequenceStatus.InProgress => Mathf.Max(0.01f, GetTimePerRound(round)),
                MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation => Mathf.Max(0.01f, GetTimeForConfirmation(round)),
                _ => 0f,
            };
        }

        /// <summary>
        /// Moves only the timer bar, using fraction = (duration - remaining) / duration clamped to
        /// 0..1. Example: a 100 s round with 40 s left gives 0.6; if an adjustment leaves 150 s,
        /// elapsed clamps to 0 and the bar shows 0. Does nothing until the message is registered.
        /// </summary>
        private void UpdateMELDARIAProgressionHudTimerOnly()
        {
            try
            {
                if (!_hudVisible || !_hudRegistered)
                    return;

                var hud = TryGetAWOSpecialHudLayer();
                if (hud == null)
                    return;

                var state = _replicator?.State ?? default;
                var duration = GetCurrentHudDuration(state);
                if ((state.Status != MELDARIATimedTerminalSequenceStatus.InProgress && state.Status != MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                    || state.Deadline <= 0f || duration <= 0f)
                {
                    return;
                }

                var remaining = Mathf.Max(0f, state.Deadline - SyncTime);
                var elapsed = Mathf.Clamp(duration - remaining, 0f, duration);

                hud.MessageVisible = true;
                hud.MessageTimerVisible = true;
                hud.SetMessageTimer(Mathf.Clamp01(elapsed / duration));
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence HUD timer-only update failed: {e.Message}");
            }
        }

        /// <summary>
        /// Sets the message and timer on the interaction layer, or removes the HUD when the message
        /// is empty. The timer shows only during a visible timed phase with a deadline. SetMessage
        /// at priority 900 is called only when blinking, unregistered or when the text changed, and
        /// word wrap is turned off right after each set.
        /// </summary>
        private void EnsureMELDARIAHudRegistered(bool blink)
        {
            var hud = TryGetAWOSpecialHudLayer();
            if (hud == null)
                return;

            try
            {
                var message = BuildAWOSpecialHudMessage();
                if (string.IsNullOrWhiteSpace(message))
                {
                    RemoveMELDARIAProgressionHud();
                    return;
                }

                var state = _replicator?.State ?? default;
                var duration = GetCurrentHudDuration(state);
                var remaining = state.Deadline > 0f ? Mathf.Max(0f, state.Deadline - SyncTime) : 0f;
                var useTimer = _hudVisible
                    && (state.Status == MELDARIATimedTerminalSequenceStatus.InProgress
                        || state.Status == MELDARIATimedTerminalSequenceStatus.AwaitingConfirmation)
                    && state.Deadline > 0f
                    && duration > 0f;

                hud.MessageVisible = true;
                hud.MessageTimerVisible = useTimer;
                if (useTimer)
                {
                    var elapsed = Mathf.Clamp(duration - remaining, 0f, duration);
                    hud.SetMessageTimer(Mathf.Clamp01(elapsed / duration));
                }

                var messageChanged = blink || !_hudRegistered || !string.Equals(_hudMessage, message, StringComparison.Ordinal);
                if (messageChanged)
                {
                    hud.SetMessage(message, ePUIMessageStyle.Default, HudPriority);
                    DisableInteractionLayerAutoWrap(hud);
                    _hudMessage = message;
                }
                _hudRegistered = true;
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence AWO SpecialHudTimer HUD update failed: {e.Message}");
            }
        }

        /// <summary>
        /// Walks every field and non-indexed property of the interaction layer by reflection and
        /// turns off word wrapping on any TextMeshPro text found on it or beneath it. Members that
        /// throw when read are skipped.
        /// </summary>
        private static void DisableInteractionLayerAutoWrap(InteractionGuiLayer hud)
        {
            try
            {
                foreach (var field in hud.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    object? value = null;
                    try { value = field.GetValue(hud); } catch { }
                    ApplyNoWrapFromObject(value);
                }

                foreach (var property in hud.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (property.GetIndexParameters().Length != 0)
                        continue;
                    object? value = null;
                    try { value = property.GetValue(hud); } catch { }
                    ApplyNoWrapFromObject(value);
                }
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence HUD word-wrap suppression failed: {e.Message}");
            }
        }

        /// <summary>
        /// A TMP_Text is also a Component, so it is handled directly and again together with its
        /// children. GameObjects are searched including inactive children.
        /// </summary>
        private static void ApplyNoWrapFromObject(object? value)
        {
            if (value is TMPro.TMP_Text directText)
                ApplyNoWrap(directText);

            if (value is Component component)
            {
                ApplyNoWrap(component.GetComponentsInChildren<TMPro.TMP_Text>(true));
                return;
            }

            if (value is GameObject gameObject)
                ApplyNoWrap(gameObject.GetComponentsInChildren<TMPro.TMP_Text>(true));
        }

        private static void ApplyNoWrap(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<TMPro.TMP_Text> texts)
        {
            if (texts == null)
                return;
            foreach (var text in texts)
                ApplyNoWrap(text);
        }

        /// <summary>
        /// Turns off wrapping and lets text overflow its box, so long lines stay on a single line.
        /// </summary>
        private static void ApplyNoWrap(TMPro.TMP_Text? text)
        {
            if (text == null)
                return;
            text.enableWordWrapping = false;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
        }


        /// <summary>
        /// Acts only when this runtime registered a message. It hides the layer's message and timer
        /// and clears the cached texts, so the next show sets the message again.
        /// </summary>
        private void RemoveMELDARIAProgressionHud()
        {
            if (!_hudRegistered)
                return;

            try
            {
                var hud = TryGetAWOSpecialHudLayer();
                if (hud != null)
                {
                    hud.MessageVisible = false;
                    hud.MessageTimerVisible = false;
                }
            }
            catch
            {
                // InteractionGuiLayer is absent/unsafe in menu or terminal states.
            }

            _hudRegistered = false;
            _hudHeader = string.Empty;
            _hudBody = string.Empty;
            _hudMessage = string.Empty;
        }

        /// <summary>
        /// Besides toggling this HUD, every call, whether showing or hiding, sets ShowGui and
        /// Connected to false on the source terminal's uplink and timed-sequence puzzles, and
        /// Solved to false on the uplink puzzle.
        /// </summary>
        private void SetHudVisible(bool visible)
        {
            _hudVisible = visible;
            if (!visible)
            {
                _hudHideAtTime = 0f;
                RemoveMELDARIAProgressionHud();
            }
            try
            {
                if (_sourceTerminal.UplinkPuzzle != null)
                {
                    _sourceTerminal.UplinkPuzzle.CurrentRound.ShowGui = false;
                    _sourceTerminal.UplinkPuzzle.Connected = false;
                    _sourceTerminal.UplinkPuzzle.Solved = false;
                }

                if (_sourceTerminal.TimedSequencePuzzle != null && _sourceTerminal.TimedSequencePuzzle.CurrentRound != null)
                {
                    _sourceTerminal.TimedSequencePuzzle.CurrentRound.ShowGui = false;
                    _sourceTerminal.TimedSequencePuzzle.Connected = false;
                }
            }
            catch
            {
                // 일부 생성된 터미널 인스턴스는 특정 게임 버전에 사용자 GUI 멤버가 없거나 null일 수 있다.
                // 실제 동작 로직은 이러한 로컬 HUD 전용 경로에 의존하지 않는다.
            }
        }

        private void ApplyOfficialHudText(int round, string mainText)
        {
        }

        private void SetupTimedSequenceHud(int round)
        {
        }

        private void StartOfficialTimedVerification(int round)
        {
        }

        private void StartOfficialTimedConfirmation(int round)
        {
        }

        private void SafeUpdateTimedSequenceGui(bool forceUpdate)
        {
        }

        private void UpdateUplinkHudFallback(int round, string mainText, bool visible)
        {
        }

        private void ResetOfficialTimedRound(bool failed)
        {
        }

        private void MarkOfficialTimedSolved()
        {
        }

        private void SetupUplinkHud()
        {
        }

        /// <summary>
        /// Wraps a name in brackets unless it already starts with one. Example: ABC becomes [ABC],
        /// [ABC] stays as it is, and a blank name gives empty.
        /// </summary>
        private static string NormalizeTerminalName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            var text = name.Trim();
            if (!text.StartsWith("["))
                return "[" + text + "]";

            return text;
        }

        /// <summary>
        /// HUD text path: resolves the text through MELDARIATextResolver, then substitutes tokens;
        /// blank input gives empty.
        /// </summary>
        private string Format(string text, int round)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return ApplyFormatTokens(MELDARIATextResolver.Resolve(text), round);
        }

        /// <summary>
        /// Command description path: passes the text through ResolveCommandDescText before
        /// substituting tokens.
        /// </summary>
        private string FormatCommandDesc(string text, int round)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return ApplyFormatTokens(ResolveCommandDescText(text), round);
        }

        /// <summary>
        /// Turns a description into an ID string when it is numeric, an MTFO name or a
        /// TextDataBlock name, so CreateCommandDescription can later resolve the ID. "0" becomes
        /// empty, and anything unresolved comes back untrimmed as given.
        /// </summary>
        private static string ResolveCommandDescText(string text)
        {
            var value = text.Trim();
            if (uint.TryParse(value, out var textId))
                return textId == 0 ? string.Empty : textId.ToString();

            try
            {
                if (MTFOPartialDataIdResolver.TryResolve(value, out textId) && textId != 0)
                    return textId.ToString();

                var textBlock = GameData.GameDataBlockBase<GameData.TextDataBlock>.GetBlock(value);
                if (textBlock != null && textBlock.persistentID != 0)
                    return textBlock.persistentID.ToString();
            }
            catch (Exception e)
            {
                MELDARIARuntime.LogThrottled($"TimedTerminalSequence CommandDesc text resolver failed for '{value}': {e.Message}");
            }

            return text;
        }

        /// <summary>
        /// Replaces the supported tokens. {Round} is one-based and {RoundIndex} zero-based, so
        /// round 0 shows 1 and 0. The receiver name is empty for rounds without a receiver, and
        /// remaining time comes from the replicated deadline, or 0 when there is none.
        /// {RemainingSeconds} rounds up, so 12.1 s shows 13. Replacement is ordinal and
        /// case-sensitive.
        /// </summary>
        private string ApplyFormatTokens(string text, int round)
        {
            var receiverName = round >= 0 && round < _receivers.Count
                ? NormalizeTerminalName(_receivers[round].PublicName)
                : string.Empty;
            var sourceName = NormalizeTerminalName(_sourceTerminal?.PublicName ?? string.Empty);
            var remainingSeconds = 0f;
            if (_replicator != null && _replicator.State.Deadline > 0f)
                remainingSeconds = Math.Max(0f, _replicator.State.Deadline - SyncTime);

            var remainingTime = FormatRemainingTime(remainingSeconds);
            return text
                .Replace("{Round}", (round + 1).ToString())
                .Replace("{RoundIndex}", round.ToString())
                .Replace("{TotalRounds}", Math.Max(1, _def.NumberOfRounds).ToString())
                .Replace("{ReceiverTerminal}", receiverName)
                .Replace("{SourceTerminal}", sourceName)
                .Replace("{StartCommand}", _def.StartCommand)
                .Replace("{ConfirmCommand}", _def.ConfirmCommand)
                .Replace("{VerifyCommand}", _def.VerifyCommand)
                .Replace("{RemainingTime}", remainingTime)
                .Replace("{RemainingSeconds}", Mathf.CeilToInt(remainingSeconds).ToString())
                .Replace("[TIMER]", remainingTime, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rounds up to whole seconds and prints minutes and seconds with two digits each. Example:
        /// 75.2 s becomes 76 s and prints 01:16, while 0 or a negative value prints 00:00.
        /// </summary>
        private static string FormatRemainingTime(float seconds)
        {
            var time = TimeSpan.FromSeconds(Mathf.CeilToInt(Mathf.Max(0f, seconds)));
            return $"{(int)time.TotalMinutes:D2}:{time.Seconds:D2}";
        }
    }
}
