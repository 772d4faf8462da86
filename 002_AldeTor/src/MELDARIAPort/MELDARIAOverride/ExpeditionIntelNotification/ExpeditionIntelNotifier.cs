/*
 * Keeps intel entries per main level layout through the MELDARIAExpeditionDefinitionManager base,
 * under the name ExpeditionIntelNotification. Its private constructor hooks the expedition start
 * event, and that subscription is only sure to exist once Current has been read. Each entry's text
 * is then shown in list order.
 */
using AldeTor.MELDARIAPort.Compatibility;
using GTFO.API;

namespace AldeTor.MELDARIAPort.MELDARIAOverride.ExpeditionIntelNotification;

internal sealed class ExpeditionIntel
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Shows the current layout's intel texts as warden intel when the expedition starts.
/// </summary>
internal sealed class ExpeditionIntelNotifier : MELDARIAExpeditionDefinitionManager<ExpeditionIntel>
{
    public static ExpeditionIntelNotifier Current { get; } = new();

    protected override string DEFINITION_NAME => "ExpeditionIntelNotification";

    private ExpeditionIntelNotifier() : base("ExpeditionIntelNotification")
    {
        EventAPI.OnExpeditionStarted += Notify;
    }

    private void Notify()
    {
        // A layout that has no definition shows nothing.
        if (!definitions.TryGetValue(CurrentMainLevelLayout, out var definition))
            return;

        foreach (var intel in definition.Definitions)
            GuiManager.PlayerLayer.ShowWardenIntel(intel.Text, 0f, 5f);
    }
}
