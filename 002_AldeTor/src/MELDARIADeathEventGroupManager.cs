using GameData;
using GTFO.API;
using Player;
using System;
using System.Collections.Generic;

namespace AldeTor;

/// <summary>
/// Type 2004 death event groups, indexed 0..3, kept on the master only. When a member goes down,
/// the group's events run once; the group's MELDARIADeathCycleState re-arms that member on revive.
/// </summary>
internal sealed class MELDARIADeathEventGroupManager
{
    internal const int MaxGroups = 4;
    internal static MELDARIADeathEventGroupManager Current { get; } = new();

    bool _initialized;
    readonly Group[] _groups = { new(), new(), new(), new() };

    MELDARIADeathEventGroupManager()
    {
    }

    internal void Init()
    {
        if (_initialized) return;

        _initialized = true;
        LevelAPI.OnBuildStart += Reset;
        LevelAPI.OnLevelCleanup += Reset;
    }

    internal void SetGroupEnabled(int groupIndex, bool enabled)
    {
        if (!SNetwork.SNet.IsMaster || !TryGetGroup(groupIndex, out var group)) return;

        // Disabling also clears the members, events and down records.
        if (!enabled) group.Clear();
        group.Enabled = enabled;
    }

    internal int AddPlayersToGroup(int groupIndex, List<PlayerAgent> players, List<WardenObjectiveEventData> events, MELDARIADeathDefinitionId definitionId)
    {
        if (!SNetwork.SNet.IsMaster || !TryGetGroup(groupIndex, out var group)) return 0;

        // A player already in its slot does not count; another player in that slot replaces it.
        var added = 0;
        foreach (var player in players)
        {
            var slot = player.PlayerSlotIndex;
            if (slot < 0 || slot >= MELDARIALimits.MaxPlayers || group.Members[slot] == player.Pointer) continue;
            group.Members[slot] = player.Pointer;
            added++;
        }

        // As for the revive groups, an empty event list keeps the previous events and definition.
        if (events.Count > 0)
        {
            group.Events = events;
            group.DefinitionId = definitionId;
        }
        group.Enabled = true;
        return added;
    }

    internal void OnPlayerDown(PlayerAgent player)
    {
        if (!SNetwork.SNet.IsMaster || player == null) return;

        var slot = player.PlayerSlotIndex;
        for (var index = 0; index < _groups.Length; index++)
        {
            var group = _groups[index];
            // TryDown is false for a down already seen, so a down reported twice fires once.
            if (!group.Enabled || slot < 0 || slot >= MELDARIALimits.MaxPlayers || group.Members[slot] != player.Pointer ||
                !group.Cycle.TryDown(slot, player.Pointer)) continue;

            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2004 death event group {index}: player slot {slot} down; executing {group.Events.Count} event(s).");
            // Dispatched through the revive sync (see MELDARIADeathEventSync).
            MELDARIAReviveEventSync.Dispatch((int)MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup, index, group.DefinitionId.Hash, group.Events);
        }
    }

    internal void OnPlayerRevived(PlayerAgent player)
    {
        if (!SNetwork.SNet.IsMaster || player == null) return;

        foreach (var group in _groups) group.Cycle.OnRevived(player.PlayerSlotIndex, player.Pointer);
    }

    bool TryGetGroup(int groupIndex, out Group group)
    {
        if (groupIndex < 0 || groupIndex >= MaxGroups)
        {
            group = null!;
            MELDARIARuntime.Log?.LogError($"MELDARIA Type 2004 group index must be between 0 and {MaxGroups - 1}; got {groupIndex}.");
            return false;
        }

        group = _groups[groupIndex];
        return true;
    }

    void Reset()
    {
        foreach (var group in _groups) group.Clear();
    }

    /// <summary>
    /// Members are native player pointers by slot (zero = empty), matched as the revive groups
    /// match them.
    /// </summary>
    sealed class Group
    {
        internal readonly nint[] Members = new nint[MELDARIALimits.MaxPlayers];
        internal readonly MELDARIADeathCycleState Cycle = new();
        internal List<WardenObjectiveEventData> Events = new();
        internal MELDARIADeathDefinitionId DefinitionId;
        internal bool Enabled;

        internal void Clear()
        {
            Enabled = false;
            Array.Clear(Members);
            Cycle.Clear();
            Events = new();
            DefinitionId = default;
        }
    }
}

/// <summary>
/// A Type 2004 definition's identity: the SHA-256 of its JSON, as MELDARIAReviveDefinitionId is for
/// revive definitions, so the revive trigger packet can carry it. The default means no definition.
/// </summary>
internal readonly record struct MELDARIADeathDefinitionId(MELDARIAReviveDefinitionId Hash);
