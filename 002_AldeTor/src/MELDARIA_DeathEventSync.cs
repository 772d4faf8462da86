using GameData;

namespace AldeTor;

/// <summary>
/// Death groups use the revive sync: each Type 2004 definition is entered in its definition table
/// under Type 2004, a fired group dispatches through MELDARIAReviveEventSync.Dispatch, and its
/// trigger packet, replay window and client copies serve death groups as they serve revive groups.
/// </summary>
internal static class MELDARIADeathEventSync
{
    internal static void RegisterDefinition(MELDARIAType2004EventData data, string definitionJson)
    {
        var shared = new MELDARIAReviveEventData
        {
            EventType = (int)MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup,
            Count = data.Count,
            DefinitionKey = definitionJson,
            Events = data.Events
        };
        MELDARIAReviveEventSync.RegisterDefinition(shared);
        data.DefinitionId = new MELDARIADeathDefinitionId(shared.DefinitionId);
    }

    /// <summary>
    /// The revive sync records every copy a client runs from a trigger, death triggers included.
    /// </summary>
    internal static bool IsClientReplay(WardenObjectiveEventData eventData) =>
        MELDARIAReviveEventSync.IsClientReplay(eventData);
}
