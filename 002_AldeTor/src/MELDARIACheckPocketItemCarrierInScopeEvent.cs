using GameData;

namespace AldeTor;

/// <summary>
/// Routes the event type to MELDARIAPocketItemCarrierEvents.CheckCarrierInScope with the raw event data.
/// </summary>
internal sealed class MELDARIACheckPocketItemCarrierInScopeEvent : MELDARIABaseWardenEvent
{
    public override MELDARIACustomEventType EventType => MELDARIACustomEventType.MELDARIA_CheckPocketItemCarrierInScope;

    protected override void TriggerCommon(WardenObjectiveEventData eventData)
    {
        MELDARIAPocketItemCarrierEvents.CheckCarrierInScope(eventData);
    }
}
