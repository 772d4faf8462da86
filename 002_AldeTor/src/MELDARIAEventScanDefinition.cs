/*
 * Plain settings classes for one event scan, with defaults: a filter name, an index, a position
 * and radius, waiting and active colors, an activation condition made of a player count and big
 * pickup indices, and event lists for activation, deactivation and a group of required scans.
 */
using GameData;
using System.Collections.Generic;

namespace AldeTor;

public class MELDARIAEventScanDefinition
{
    public string WorldEventObjectFilter { get; set; } = string.Empty;
    public int Index { get; set; } = -1;
    public List<int> RequiredEventScanIndices { get; set; } = new();
    public MELDARIAVec3 Position { get; set; } = new();
    public float Radius { get; set; } = 3.2f;
    public MELDARIAEventScanColorSetting ColorSetting { get; set; } = new();
    public MELDARIAEventScanActiveCondition ActiveCondition { get; set; } = new();
    public List<WardenObjectiveEventData> EventsOnActivate { get; set; } = new();
    public List<WardenObjectiveEventData> EventsOnDeactivate { get; set; } = new();

    /// <summary>
    /// When false, the index group still logs its transitions but runs neither
    /// RequiredEventScanEventsOnActivate nor RequiredEventScanEventsOnDeactivate.
    /// </summary>
    public bool UseRequiredEventScanIndicesEvents { get; set; }

    public List<WardenObjectiveEventData> RequiredEventScanEventsOnActivate { get; set; } = new();
    public List<WardenObjectiveEventData> RequiredEventScanEventsOnDeactivate { get; set; } = new();

    public bool ShowDisplayText { get; set; }
    public Localization.LocalizedText? DisplayText { get; set; }
}

public class MELDARIAEventScanColorSetting
{
    /// <summary>
    /// The x, y and z components are red, green and blue values from 0 to 1.
    /// </summary>
    public MELDARIAVec3 Waiting { get; set; } = new MELDARIAVec3 { x = 0.5294f, y = 0.8078f, z = 0.9215f }; // light blue
    public MELDARIAVec3 Active { get; set; } = new MELDARIAVec3 { x = 1f, y = 0.7529f, z = 0.145f }; // orange
}

public class MELDARIAEventScanActiveCondition
{
    public int RequiredPlayerCount { get; set; }
    public List<int> RequiredBigPickupIndices { get; set; } = new();
}
