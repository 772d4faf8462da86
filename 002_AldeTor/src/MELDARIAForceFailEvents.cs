/*
 * Routes force-fail warden events to MELDARIAForceFailManager.Current. Each handler first calls
 * MELDARIANetworkEventProxy.EnsureHostExecution with its own custom event type, and returns at
 * once when that is false, so the manager is changed only after that check passes. Several event
 * fields carry other meanings here: Count holds the group number, and for the range handlers
 * FogTransitionDuration is the radius and Position the centre. The range handlers fill groups by
 * slot index, and the group handlers later switch or clear those groups by the same number.
 */
using GameData;
using System.Linq;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Handlers for the force-fail level events; each goes through the host check before touching
/// MELDARIAForceFailManager.
/// </summary>
internal static class MELDARIAForceFailEvents
{
    internal static void ToggleCheck(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_ToggleFFCheck, eventData))
        {
            return;
        }

        MELDARIAForceFailManager.Current.ToggleCheck(eventData.Enabled);
        MELDARIARuntime.Log?.LogMessage($"MELDARIA FF check enabled={eventData.Enabled}");
    }

    internal static void AddPlayersInRangeToCheck(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_AddPlayersInRangeToCheck, eventData))
        {
            return;
        }

        // The range comes from FogTransitionDuration and the test below is strict, so with range
        // 10 a player at distance exactly 10 is left out here and also by
        // AddPlayersOutOfRangeToCheck.
        float range = eventData.FogTransitionDuration;
        Vector3 position = eventData.Position;
        int group = eventData.Count;

        // Every player in the level is tested; for a player outside the radius only a warning is
        // logged and the manager is not called.
        foreach (Player.PlayerAgent player in Player.PlayerManager.PlayerAgentsInLevel)
        {
            float distance = (player.Position - position).magnitude;
            if (distance < range)
            {
                MELDARIAForceFailManager.Current.AddPlayerToGroup(player.PlayerSlotIndex, group);
                MELDARIARuntime.Log?.LogMessage($"MELDARIA FF group {group}: added player slot {player.PlayerSlotIndex}; distance={distance:F2}, range={range:F2}");
            }
            else
            {
                MELDARIARuntime.Log?.LogWarning($"MELDARIA FF group {group}: player slot {player.PlayerSlotIndex} not added; distance={distance:F2}, range={range:F2}");
            }
        }
    }

    internal static void AddPlayersOutOfRangeToCheck(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_AddPlayersOutOfRangeToCheck, eventData))
        {
            return;
        }

        float range = eventData.FogTransitionDuration;
        Vector3 position = eventData.Position;
        int group = eventData.Count;

        foreach (Player.PlayerAgent player in Player.PlayerManager.PlayerAgentsInLevel)
        {
            // Distance here uses the transform position rather than the Position property used by
            // the in-range handler, and players inside the radius are passed over with no log.
            float distance = (player.transform.position - position).magnitude;
            if (distance > range)
            {
                MELDARIAForceFailManager.Current.AddPlayerToGroup(player.PlayerSlotIndex, group);
                MELDARIARuntime.Log?.LogMessage($"MELDARIA FF group {group}: added player slot {player.PlayerSlotIndex}; distance={distance:F2}, range={range:F2}");
            }
        }
    }

    internal static void ToggleCheckOnGroup(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_ToggleCheckOnGroup, eventData))
        {
            return;
        }

        int group = eventData.Count;
        // A false result from the manager means the group number is unknown to it, and that is
        // only logged as an error.
        if (MELDARIAForceFailManager.Current.ToggleCheckOnGroup(group, eventData.Enabled))
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA FF group {group} enabled={eventData.Enabled}");
        }
        else
        {
            MELDARIARuntime.Log?.LogError($"MELDARIA FF group {group} is not defined.");
        }
    }

    internal static void Reset(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_Reset, eventData))
        {
            return;
        }

        MELDARIAForceFailManager.Current.ResetSynced();
        MELDARIARuntime.Log?.LogMessage("MELDARIA FF reset.");
    }

    internal static void ResetGroup(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_ResetGroup, eventData))
        {
            return;
        }

        // Unlike Reset, this handler logs nothing; the group to clear is taken from Count.
        MELDARIAForceFailManager.Current.ResetGroupSynced(eventData.Count);
    }

    internal static void SetExpeditionFailedText(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_SetExpeditionFailedText, eventData))
        {
            return;
        }

        MELDARIAForceFailManager.Current.SetExpeditionFailedText(GetLocalizedText(eventData));
    }

    internal static void ResetExpeditionFailedText(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.FF_ResetExpeditionFailedText, eventData))
        {
            return;
        }

        MELDARIAForceFailManager.Current.ResetExpeditionFailedText();
    }

    private static string GetLocalizedText(WardenObjectiveEventData eventData)
    {
        try
        {
            // A nonzero localization id takes precedence over the untranslated text, and any
            // exception during the lookup is swallowed and falls through to the empty result, so a
            // bad id cannot stop the event.
            if (eventData.CustomSubObjective.Id != 0)
            {
                return Localization.Text.Get(eventData.CustomSubObjective.Id);
            }

            string text = eventData.CustomSubObjective.UntranslatedText;
            // Text that is only whitespace counts as missing.
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
