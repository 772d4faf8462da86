/*
 * Holds one shared set of four all-down groups and routes player deaths to them. Groups are
 * created lazily by EnsureGroups once a replicator can be made, with retries on managers setup,
 * build done, each group lookup and each death. Level build start and cleanup reset the existing
 * groups without syncing. On the host, OnPlayerDied marks the player's slot down in every enabled
 * group containing it and runs a group's events when it reports all members down. Init hooks these
 * level events.
 */
using System;
using System.Collections.Generic;
using FloLib.Networks.Replications;
using GameData;
using Player;
using SNetwork;
using UnityEngine;

namespace AldeTor
{
    internal sealed class MELDARIAAllDownEventGroupManager
    {
        internal const int MaxGroups = 4;

        internal static MELDARIAAllDownEventGroupManager Current { get; } = new MELDARIAAllDownEventGroupManager();

        private readonly List<MELDARIAAllDownEventGroup> _groups = new List<MELDARIAAllDownEventGroup>();
        private bool _initialized;
        private bool _delayedSetupLogged;

        private MELDARIAAllDownEventGroupManager()
        {
        }

        internal void Init()
        {
            // Guarded so repeated calls do not subscribe the handlers twice.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            GTFO.API.EventAPI.OnManagersSetup += SetupGroups;
            GTFO.API.LevelAPI.OnBuildStart += ResetUnsynced;
            GTFO.API.LevelAPI.OnLevelCleanup += ResetUnsynced;
            GTFO.API.LevelAPI.OnBuildDone += SetupGroups;
        }

        /// <summary>
        /// Returns how many players were newly added; players already in the group or with an
        /// invalid slot do not count. The group is rearmed first even if nobody is added, and an
        /// exception for one player is swallowed so the rest are still tried.
        /// </summary>
        internal int AddPlayersToGroup(int groupIndex, IEnumerable<PlayerAgent> players, List<WardenObjectiveEventData> events)
        {
            if (!TryGetGroup(groupIndex, out MELDARIAAllDownEventGroup? group) || group == null)
            {
                return 0;
            }

            group.Rearm(events);
            int added = 0;
            foreach (PlayerAgent player in players)
            {
                try
                {
                    if (group.SetPlayerInGroup(player.PlayerSlotIndex, inGroup: true))
                    {
                        added++;
                    }
                }
                catch
                {
                }
            }
            return added;
        }

        internal void SetGroupEnabled(int groupIndex, bool enabled)
        {
            if (!TryGetGroup(groupIndex, out MELDARIAAllDownEventGroup? group) || group == null)
            {
                return;
            }

            // Disabling through Toggle clears the group's members and events, not just its flag.
            group.Toggle(enabled);
        }

        internal void ResetSynced()
        {
            foreach (var group in _groups)
            {
                group.ResetSynced();
            }
        }

        internal void ResetUnsynced()
        {
            foreach (var group in _groups)
            {
                group.ResetUnsynced();
            }
        }

        internal void OnPlayerDied(PlayerAgent? player)
        {
            // Runs before the host check, so a client also retries group setup on each death.
            EnsureGroups();
            if (player == null || !SNet.IsMaster)
            {
                return;
            }

            int slot;
            try
            {
                slot = player.PlayerSlotIndex;
            }
            catch
            {
                return;
            }

            // One frame number is shared by all groups, so each group ignores a repeated report
            // for the same slot in this frame.
            int frame = Time.frameCount;
            for (int i = 0; i < _groups.Count; i++)
            {
                MELDARIAAllDownEventGroup group = _groups[i];
                if (!group.Enabled || !group.ContainsSlot(slot))
                {
                    continue;
                }
                // A group that already fired also returns false here until it is rearmed.
                if (!group.TryMarkPlayerDownAndCheckAll(slot, frame, out int markedCount, out int downCount))
                {
                    MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 all-down event group {i}: player slot {slot} downed ({downCount}/{markedCount}); waiting for all marked players.");
                    continue;
                }

                MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 all-down event group {i}: all marked players downed ({downCount}/{markedCount}); executing {group.Events.Count} event(s).");

                foreach (WardenObjectiveEventData eventData in group.Events)
                {
                    try
                    {
                        // Events run in list order; a throwing event is logged and the remaining
                        // events still run.
                        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true);
                    }
                    catch (Exception ex)
                    {
                        MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2005 nested event failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        private void SetupGroups()
        {
            EnsureGroups();
        }

        /// <summary>
        /// Returns true only when all four groups exist. Groups are appended in index order, so a
        /// partial list exposes only the lowest indices. The delay message is logged once per
        /// waiting period and allowed again after a check finds the network ready.
        /// </summary>
        private bool EnsureGroups()
        {
            if (_groups.Count >= MaxGroups)
            {
                return true;
            }
            if (!MELDARIAStateReplicatorCompat.CanCreateReplicator("MELDARIA Type 2005"))
            {
                if (!_delayedSetupLogged)
                {
                    _delayedSetupLogged = true;
                    MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2005 all-down event group setup delayed until network state is ready. Current group count: {_groups.Count}/{MaxGroups}.");
                }
                return false;
            }
            _delayedSetupLogged = false;

            while (_groups.Count < MaxGroups)
            {
                MELDARIAAllDownEventGroup? group = MELDARIAAllDownEventGroup.Instantiate();
                if (group == null)
                {
                    MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2005 all-down event group setup incomplete; instantiated {_groups.Count}/{MaxGroups}. It will retry when the group is next needed.");
                    return false;
                }
                _groups.Add(group);
            }
            return true;
        }

        private bool TryGetGroup(int groupIndex, out MELDARIAAllDownEventGroup? group)
        {
            EnsureGroups();
            // Bounds are checked against MaxGroups rather than the list, so a valid index whose
            // group is not created yet gets a warning instead of an error.
            if (groupIndex < 0 || groupIndex >= MaxGroups)
            {
                group = null;
                MELDARIARuntime.Log?.LogError($"MELDARIA Type 2005 group index must be between 0 and {MaxGroups - 1}; got {groupIndex}.");
                return false;
            }
            if (groupIndex >= _groups.Count)
            {
                group = null;
                MELDARIARuntime.Log?.LogWarning($"MELDARIA Type 2005 group {groupIndex} is not ready yet. Instantiated {_groups.Count}/{MaxGroups}; network state may still be unavailable.");
                return false;
            }

            group = _groups[groupIndex];
            return true;
        }
    }
}
