/*
 * Tracks groups of players whose revive should fire level events, on the machine acting as network
 * master. There are eight groups, one for each pair of event type 2013 or 2014 and index 0 to 3.
 * Register fills a group's player slots and down state. Down and revive callbacks update every
 * group holding that player. When a group's state reports a trigger on revive, its stored events
 * are sent through the sync class once all groups are updated. Init hooks level build and cleanup
 * so groups, the enabled flag and the warning set are reset each level. The file also holds a
 * SHA-256 definition identity and a 64-entry sliding replay window for sequence numbers.
 */
using BepInEx.Logging;
using Agents;
using GTFO.API;
using Player;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace AldeTor;

internal sealed class MELDARIAReviveEventGroupManager
{
    internal const int MaxGroups = 4;
    internal static MELDARIAReviveEventGroupManager Current { get; } = new();

    bool _initialized;
    bool _hasEnabledGroups;
    /// <summary>
    /// Flat layout is (eventType - 2013) * MaxGroups + groupIndex, so entries 0 to 3 belong to type
    /// 2013 and entries 4 to 7 to type 2014; for example, type 2014 index 2 maps to 6.
    /// </summary>
    readonly MELDARIAReviveEventGroup[] _groups = new MELDARIAReviveEventGroup[MaxGroups * 2];
    /// <summary>
    /// Ordinal key set for WarnOnce, emptied by Reset so each warning can appear again once per
    /// level.
    /// </summary>
    readonly HashSet<string> _warnings = new(StringComparer.Ordinal);

    MELDARIAReviveEventGroupManager()
    {
        for (var i = 0; i < _groups.Length; i++)
        {
            // The flag is true only for entries 4 to 7, the type 2014 half.
            _groups[i] = new MELDARIAReviveEventGroup(i >= MaxGroups);
        }
    }

    internal void Init()
    {
        // Stops a second call from subscribing the level handlers again.
        if (_initialized) return;

        _initialized = true;
        MELDARIAReviveEventSync.Init();
        LevelAPI.OnBuildStart += Reset;
        LevelAPI.OnBuildStart += MELDARIAReviveSidecarStore.RefreshForLevel;
        LevelAPI.OnLevelCleanup += Reset;
    }

    internal void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key already present, so only the first message per key
        // is logged.
        if (_warnings.Add(key))
        {
            MELDARIAEventLog.Warning(message);
        }
    }

    internal void Register(
        int eventType,
        int groupIndex,
        List<PlayerAgent> players,
        List<GameData.WardenObjectiveEventData> events,
        MELDARIAReviveDefinitionId definitionId = default)
    {
        if (!SNetwork.SNet.IsMaster || !TryGetGroup(eventType, groupIndex, out var group)) return;

        // Players are merged into the existing slots: earlier members stay, a player in the same
        // slot replaces them, and slot indexes outside the player limit are dropped without a
        // warning.
        foreach (var player in players)
        {
            var slot = player.PlayerSlotIndex;
            if (slot >= 0 && slot < MELDARIALimits.MaxPlayers)
            {
                group.Players[slot] = player;
            }
        }

        // Down state is taken from each member's current Alive flag, so a player already down at
        // registration starts out marked down.
        for (var slot = 0; slot < MELDARIALimits.MaxPlayers; slot++)
        {
            var player = group.Players[slot];
            if (player != null)
            {
                group.State.SetMember(slot, !player.Alive);
            }
        }

        // An empty event list keeps the earlier events and definition id, so such a call only
        // refreshes membership.
        if (events.Count > 0)
        {
            group.Events = events;
            group.DefinitionId = definitionId;
        }

        group.State.Rearm();
        // Clearing the last callback results makes the next revive callback for every slot log,
        // even if its reason matches the earlier one.
        Array.Clear(group.LastCallbackResults, 0, group.LastCallbackResults.Length);
        // Set even if the group ended up with no members; Disable is where the flag is recomputed.
        _hasEnabledGroups = true;
        MELDARIARuntime.Log?.LogMessage($"MELDARIA revive registered: Type={eventType}, Count={groupIndex}, Selected={players.Count}, MembersMask={group.State.MembersMask}, DownMask={group.State.DownMask}, Events={group.Events.Count}, Enabled={group.State.Enabled}.");
        for (var slot = 0; slot < MELDARIALimits.MaxPlayers; slot++)
        {
            var player = group.Players[slot];
            if (player != null)
            {
                MELDARIARuntime.Log?.LogMessage($"MELDARIA revive member: Type={eventType}, Count={groupIndex}, Slot={slot}, Pointer={player.Pointer}, RegisteredDown={(group.State.DownMask & (1 << slot)) != 0}.");
            }
        }

        if (!group.State.HasMembers)
        {
            WarnOnce($"empty-group-{eventType}-{groupIndex}", $"MELDARIA revive registration selected no players: Type={eventType}, Count={groupIndex}. Check the registration range.");
        }
    }

    internal void Disable(int eventType, int groupIndex)
    {
        if (!SNetwork.SNet.IsMaster || !TryGetGroup(eventType, groupIndex, out var group)) return;

        group.Clear();
        MELDARIARuntime.Log?.LogMessage($"MELDARIA revive disabled: Type={eventType}, Count={groupIndex}.");
        // Other groups may still be active, so the flag is rebuilt from all eight groups instead
        // of being left false.
        _hasEnabledGroups = false;
        foreach (var current in _groups)
        {
            _hasEnabledGroups |= current.State.Enabled && current.State.HasMembers;
        }
    }

    internal void OnPlayerDown(Dam_PlayerDamageBase damage)
    {
        if (_hasEnabledGroups && SNetwork.SNet.IsMaster)
        {
            OnPlayerDown(damage.Owner);
        }
    }

    internal void OnPlayerDown(PlayerAgent player)
    {
        if (!_hasEnabledGroups || !SNetwork.SNet.IsMaster || player == null) return;

        var slot = player.PlayerSlotIndex;
        var matched = false;
        // A player can belong to several groups, and every group that holds them is updated, not
        // only the first match.
        for (var index = 0; index < _groups.Length; index++)
        {
            var group = _groups[index];
            if (!group.Contains(player, slot)) continue;

            matched = true;
            var previousDownMask = group.State.DownMask;
            group.State.OnDown(slot);
            if (previousDownMask != group.State.DownMask)
            {
                // The type and index are rebuilt from the flat index; for example, index 5 gives
                // 2013 + 5 / 4 = 2014 and 5 % 4 = 1.
                MELDARIARuntime.Log?.LogMessage($"MELDARIA revive down: Type={2013 + (index / MaxGroups)}, Count={index % MaxGroups}, Slot={slot}, DownMask={previousDownMask}->{group.State.DownMask}, MembersMask={group.State.MembersMask}.");
            }
        }

        if (!matched)
        {
            WarnOnce($"unmatched-down-{slot}-{player.Pointer}", $"MELDARIA revive down ignored: Slot={slot}, Pointer={player.Pointer}; no enabled group contains this player identity.");
        }
    }

    internal void OnPlayerRevived(Dam_PlayerDamageBase damage)
    {
        if (_hasEnabledGroups && SNetwork.SNet.IsMaster)
        {
            OnPlayerRevived(damage.Owner);
        }
    }

    internal void OnPlayerRevived(PlayerAgent player)
    {
        if (!_hasEnabledGroups || !SNetwork.SNet.IsMaster || player == null) return;

        var slot = player.PlayerSlotIndex;
        var matched = false;
        (List<GameData.WardenObjectiveEventData> Events, MELDARIAReviveDefinitionId DefinitionId)?[] triggered = null;
        for (var index = 0; index < _groups.Length; index++)
        {
            var group = _groups[index];
            if (!group.Contains(player, slot)) continue;

            matched = true;
            var previousDownMask = group.State.DownMask;
            var didTrigger = group.State.OnRevived(slot);
            if (previousDownMask != group.State.DownMask || group.LastCallbackResults[slot] != group.State.LastReviveResult)
            {
                group.LastCallbackResults[slot] = group.State.LastReviveResult;
                MELDARIARuntime.Log?.LogMessage($"MELDARIA revive callback: Type={2013 + (index / MaxGroups)}, Count={index % MaxGroups}, Slot={slot}, MembersMask={group.State.MembersMask}, DownMask={previousDownMask}->{group.State.DownMask}, Triggered={didTrigger}, Reason={group.State.LastReviveResult}.");
            }

            if (didTrigger)
            {
                triggered ??= new (List<GameData.WardenObjectiveEventData> Events, MELDARIAReviveDefinitionId DefinitionId)?[_groups.Length];
                // The group's events and id are captured at trigger time, so later changes to the
                // group do not alter this dispatch.
                triggered[index] = (group.Events, group.DefinitionId);
            }
        }

        if (triggered == null)
        {
            if (!matched)
            {
                WarnOnce($"unmatched-revive-{slot}-{player.Pointer}", $"MELDARIA revive callback ignored: Slot={slot}, Pointer={player.Pointer}; no enabled group contains this player identity.");
            }
            return;
        }

        // Dispatch waits until every matching group's state has been updated, then runs in
        // flat-index order, so all type 2013 groups go before type 2014.
        for (var index = 0; index < triggered.Length; index++)
        {
            if (triggered[index] is not { } trigger) continue;
            MELDARIARuntime.Log?.LogMessage($"MELDARIA revive dispatch: Type={2013 + (index / MaxGroups)}, Count={index % MaxGroups}, Events={trigger.Events.Count}.");
            MELDARIAReviveEventSync.Dispatch(2013 + (index / MaxGroups), index % MaxGroups, trigger.DefinitionId, trigger.Events);
        }
    }

    bool TryGetGroup(int eventType, int groupIndex, out MELDARIAReviveEventGroup group)
    {
        // Any other type or an index outside 0 to 3 shares one warning key, so only the first bad
        // call in a level is reported.
        if ((eventType != 2013 && eventType != 2014) || groupIndex < 0 || groupIndex >= MaxGroups)
        {
            group = null!;
            WarnOnce("invalid-group", "MELDARIA revive event requires Type 2013 or 2014 and Count between 0 and 3.");
            return false;
        }

        group = _groups[((eventType - 2013) * MaxGroups) + groupIndex];
        return true;
    }

    void Reset()
    {
        _hasEnabledGroups = false;
        // Unlike the public entry points, Reset is not limited to the master, so clients clear
        // their groups too.
        foreach (var group in _groups) group.Clear();
        _warnings.Clear();
    }
}

/// <summary>
/// Sequential layout with Pack 1 keeps the four hash words contiguous, 32 bytes in field order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct MELDARIAReviveDefinitionId : IEquatable<MELDARIAReviveDefinitionId>
{
    internal readonly ulong Hash0;
    internal readonly ulong Hash1;
    internal readonly ulong Hash2;
    internal readonly ulong Hash3;

    internal MELDARIAReviveDefinitionId(string definition)
    {
        // The 32-byte SHA-256 of the UTF-8 text is split into four little-endian words, so equal
        // definition strings always yield equal ids.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(definition));
        Hash0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(0, 8));
        Hash1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(8, 8));
        Hash2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(16, 8));
        Hash3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(24, 8));
    }

    public bool Equals(MELDARIAReviveDefinitionId other) =>
        Hash0 == other.Hash0 && Hash1 == other.Hash1 &&
        Hash2 == other.Hash2 && Hash3 == other.Hash3;

    public override bool Equals(object? other) =>
        other is MELDARIAReviveDefinitionId definition && Equals(definition);

    /// <summary>
    /// HashCode.Combine is seeded per process, so this value serves only in-memory lookups; Equals
    /// compares all four words.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hash0, Hash1, Hash2, Hash3);
}

/// <summary>
/// _highest is the largest sequence accepted so far, and bit k of _seen records whether _highest -
/// k has been accepted.
/// </summary>
internal struct MELDARIAReviveReplayWindow
{
    ulong _highest;
    ulong _seen;

    internal bool TryAccept(ulong sequence)
    {
        // Zero is always refused. Because _highest starts at zero, the first nonzero sequence is
        // always accepted.
        if (sequence == 0) return false;
        if (sequence > _highest)
        {
            var shift = sequence - _highest;
            // Shifting a ulong by 64 or more wraps the count in C#, so large jumps reset the
            // window explicitly. For example, with highest 10 and seen 1, sequence 12 shifts by 2,
            // so seen becomes binary 101 and bit 2 now stands for 10.
            _seen = shift >= 64 ? 1UL : (_seen << (int)shift) | 1UL;
            _highest = sequence;
            return true;
        }

        var offset = _highest - sequence;
        // Older sequences are accepted once while within 63 of the highest. With highest 12,
        // sequence 11 sets bit 1, and a second 11 is then refused.
        if (offset >= 64 || (_seen & (1UL << (int)offset)) != 0) return false;
        _seen |= 1UL << (int)offset;
        return true;
    }
}
