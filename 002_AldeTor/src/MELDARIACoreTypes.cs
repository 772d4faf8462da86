using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using GameData;

namespace AldeTor;

/// <summary>
/// The custom warden event types. Each value is the event id that level data uses, and the name is
/// the event name registered with ExtraObjectiveSetup.
/// </summary>
internal enum MELDARIACustomEventType : int
{
    FF_ToggleFFCheck = 210,
    FF_AddPlayersInRangeToCheck = 211,
    FF_AddPlayersOutOfRangeToCheck = 212,
    FF_ToggleCheckOnGroup = 213,
    FF_Reset = 214,
    FF_ResetGroup = 215,
    FF_SetExpeditionFailedText = 216,
    FF_ResetExpeditionFailedText = 217,
    ToggleEventScanState = 270,
    MELDARIA_PauseAWOTimer = 2000,
    MELDARIA_ResumeAWOTimer = 2001,
    MELDARIA_StopAWOTimer = 2002,
    MELDARIA_CheckPocketItemCarrierInScope = 2003,
    MELDARIA_AddPlayersToDeathEventGroup = 2004,
    MELDARIA_AddPlayersToAllDownEventGroup = 2005,
    MELDARIA_ToggleTimedTerminalSequence = 2006,
    MELDARIA_ResetTimedTerminalSequenceRound = 2007,
    MELDARIA_CompleteTimedTerminalSequence = 2008,
    MELDARIA_TimedTerminalSequenceCommand = 2009,
    ToggleLaserRoom = 2010,
    MELDARIA_AdjustTimedTerminalSequenceTimer = 2011,
    MELDARIA_TimedTerminalSequenceCustomValidation = 2012,
    MELDARIA_AddPlayersToReviveEventGroup = 2013,
    MELDARIA_AddPlayersToAllRevivedEventGroup = 2014,
    MELDARIA_EnableLoadoutReturnTrigger = 2015,
    ToggleDummyVisual = 2016,
    SetSuccessPageCustomization = 2017
}

internal delegate void MELDARIACustomEventHandler(WardenObjectiveEventData eventData);

internal static class MELDARIALimits
{
    internal const int MaxPlayers = 4;
}

internal static class MELDARIAConfigPaths
{
    /// <summary>
    /// Only builds the path; callers create the folder.
    /// </summary>
    internal static string GetFeaturePath(string featureName)
    {
        return Path.Combine(Paths.ConfigPath, "MELDARIA", featureName);
    }
}

/// <summary>
/// A client's request that the host run a host-only event. WorldEventObjectFilterHash carries
/// StableHash of the filter, and the host maps it back to the filter text.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIAEventRequestPacket
{
    public int MessageId;
    public ulong TriggerId;
    public int EventType;
    public byte Enabled;
    public int Count;
    public float Duration;
    public float FogTransitionDuration;
    public float PosX;
    public float PosY;
    public float PosZ;
    public int WorldEventObjectFilterHash;
    public uint CustomSubObjectiveId;
}

[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIATimedTerminalSequenceConfirmPacket
{
    public int RuntimeIndex;
    public int Round;
    public byte ActionKind;
    public int MessageId;
    public float HostClockTime;
    public float HostDeadline;
}

/// <summary>
/// The host's revive group trigger. It carries no events: the client runs its own list for the
/// definition.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIAReviveTriggerPacket
{
    public ulong Session;
    public ulong Sequence;
    public int EventType;
    public int GroupIndex;
    public MELDARIAReviveDefinitionId Definition;
}

/// <summary>
/// checkP1..checkP4 are player slots 0..3.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIAAllDownEventGroupReplicationState
{
    public bool enabled;
    public bool checkP1;
    public bool checkP2;
    public bool checkP3;
    public bool checkP4;
}

/// <summary>
/// Enabled is 1 or 0.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIALaserRoomSyncState
{
    public byte Enabled;
}
