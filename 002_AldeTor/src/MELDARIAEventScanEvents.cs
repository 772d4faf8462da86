/*
 * Handles the custom event that toggles scans: it stops unless
 * MELDARIANetworkEventProxy.EnsureHostExecution lets this machine go on, then passes the event's
 * filter and Enabled flag to the scan manager.
 */
using GameData;

namespace AldeTor;

internal static class MELDARIAEventScanEvents
{
    internal static void ToggleEventScanState(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.ToggleEventScanState, eventData))
        {
            return;
        }

        MELDARIAEventScanManager.Current.ToggleEventScanState(eventData.WorldEventObjectFilter, eventData.Enabled);
    }
}
