/*
 * Tracks whether a set of scans, looked up by index in a dictionary held by reference, are all
 * active or all inactive, and reacts only to changes between calls. Evaluate is meant to be called
 * again and again; the first call only records the starting state, and later calls compare with
 * the stored flags to spot a move to all-active or a return to all-inactive. The definition's
 * group events run only when both the executeEvents argument and the definition's flag allow it.
 */
using GameData;
using System.Collections.Generic;
using System.Linq;

namespace AldeTor;

/// <summary>
/// Treats several scans as one unit, running activate events when all become active and deactivate
/// events once all are inactive after a full activation.
/// </summary>
internal sealed class MELDARIAEventScanIndexGroup
{
    private readonly MELDARIAEventScanDefinition _definition;
    private readonly List<int> _requiredIndices;
    private readonly Dictionary<int, MELDARIAEventScanComponent> _eventScansByIndex;
    private bool _initialized;
    /// <summary>
    /// Set when all scans become active and cleared when the deactivate step fires, so deactivate
    /// events run at most once per activation cycle.
    /// </summary>
    private bool _hasActivatedSinceFullInactive;
    private bool _allActive;

    internal MELDARIAEventScanIndexGroup(
        MELDARIAEventScanDefinition definition,
        List<int> requiredIndices,
        Dictionary<int, MELDARIAEventScanComponent> eventScansByIndex)
    {
        _definition = definition;
        _requiredIndices = requiredIndices;
        _eventScansByIndex = eventScansByIndex;
    }

    internal void Evaluate(bool executeEvents)
    {
        // An index missing from the dictionary counts as neither active nor inactive, so such a
        // group never reaches either state; an empty index list makes both checks true, so it
        // takes the all-active path on every call.
        bool allActive = _requiredIndices.All(index => _eventScansByIndex.TryGetValue(index, out MELDARIAEventScanComponent? eventScan) && eventScan.IsActive);
        bool allInactive = _requiredIndices.All(index => _eventScansByIndex.TryGetValue(index, out MELDARIAEventScanComponent? eventScan) && eventScan.IsInactive);
        bool wasAllActive = _allActive;
        _allActive = allActive;

        // The first call runs no events even if every scan is already active, but seeding the flag
        // from allActive lets a later full deactivation still fire.
        if (!_initialized)
        {
            _initialized = true;
            _hasActivatedSinceFullInactive = allActive;
            return;
        }

        // Only a change to all-active logs and runs the events; later calls while all stay
        // active do nothing.
        if (allActive)
        {
            _hasActivatedSinceFullInactive = true;
            if (wasAllActive)
            {
                return;
            }

            MELDARIARuntime.Log?.LogWarning($"EventScan index group '{_definition.WorldEventObjectFilter}' [{string.Join(",", _requiredIndices)}]: NotAllActive => AllActive");
            if (executeEvents && _definition.UseRequiredEventScanIndicesEvents)
            {
                foreach (WardenObjectiveEventData eventData in _definition.RequiredEventScanEventsOnActivate)
                {
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true, 0f);
                }
            }

            return;
        }

        // Mixed states change nothing, so for indices 1,2 going from active,active to
        // active,inactive to inactive,inactive, the deactivate events fire only at the last step.
        if (allInactive && _hasActivatedSinceFullInactive)
        {
            _hasActivatedSinceFullInactive = false;
            MELDARIARuntime.Log?.LogWarning($"EventScan index group '{_definition.WorldEventObjectFilter}' [{string.Join(",", _requiredIndices)}]: ActiveCycle => AllInactive");
            if (executeEvents && _definition.UseRequiredEventScanIndicesEvents)
            {
                foreach (WardenObjectiveEventData eventData in _definition.RequiredEventScanEventsOnDeactivate)
                {
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true, 0f);
                }
            }
        }
    }
}
