/*
 * Tracks one all-down event group: which of four player slots are marked, which marked slots are
 * down, and the warden events to run once every marked player is down. State changes are made on
 * the host and pushed through a state replicator that carries only the enabled flag and the four
 * slot flags. Down marks, death frames, the trigger latch and the event list therefore stay local.
 * Instantiate allots a permanent replicator id, wires OnStateChanged and starts the group from an
 * unsynced reset.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FloLib.Networks.Replications;
using GameData;
using SNetwork;
using UnityEngine;

namespace AldeTor
{
    internal sealed class MELDARIAAllDownEventGroup
    {
        /// <summary>
        /// Slot indices 0 to 3 map to checkP1 to checkP4 in the replicated state, so the arrays and
        /// that mapping must agree on four.
        /// </summary>
        internal const int MaxPlayers = 4;

        private readonly bool[] _slots = new bool[MaxPlayers];
        private readonly bool[] _downSlots = new bool[MaxPlayers];
        /// <summary>
        /// Last frame each slot was marked down, so a second death report for the same slot within
        /// one frame is ignored.
        /// </summary>
        private readonly Dictionary<int, int> _lastDeathFrameBySlot = new();
        private StateReplicator<MELDARIAAllDownEventGroupReplicationState>? _stateReplicator;
        /// <summary>
        /// Latch set when the group fires; it blocks further triggers until Rearm, a player is
        /// added, or a reset.
        /// </summary>
        private bool _hasTriggered;

        internal bool Enabled { get; private set; }
        internal List<WardenObjectiveEventData> Events { get; set; } = new();

        private MELDARIAAllDownEventGroup()
        {
        }

        /// <summary>
        /// Returns true only when the slot's membership actually changes. Any change clears that
        /// slot's down mark and death frame.
        /// </summary>
        internal bool SetPlayerInGroup(int slot, bool inGroup)
        {
            if (!IsValidPlayerSlot(slot))
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA Type 2005 invalid player slot index {slot}; expected [0, {MaxPlayers}).");
                return false;
            }
            if (_slots[slot] == inGroup)
            {
                return false;
            }

            int previousCount = Count;
            _slots[slot] = inGroup;
            _downSlots[slot] = false;
            _lastDeathFrameBySlot.Remove(slot);
            if (inGroup)
            {
                // Adding a player re-arms the group, and that member must also go down before it
                // can fire again.
                _hasTriggered = false;
            }
            int currentCount = Count;

            // Enabled follows membership only on these edges: adding the first player enables the
            // group, removing the last disables it, and other changes leave Enabled as it was.
            if (previousCount == 0 && currentCount > 0)
            {
                Enabled = true;
            }
            else if (previousCount > 0 && currentCount == 0)
            {
                Enabled = false;
            }

            Sync();
            return true;
        }

        /// <summary>
        /// Disabling wipes members, down state and events rather than pausing them. Enabling an
        /// already enabled group does nothing and sends no sync.
        /// </summary>
        internal void Toggle(bool enabled)
        {
            if (!enabled)
            {
                ClearAndDisable();
                return;
            }
            if (Enabled)
            {
                return;
            }

            Enabled = true;
            Sync();
        }

        internal void ClearAndDisable()
        {
            // Captured before clearing so a sync is sent only when something was actually cleared.
            bool hadState = Enabled || Count > 0 || Events.Count > 0 || _lastDeathFrameBySlot.Count > 0 || _hasTriggered;
            Enabled = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = false;
                _downSlots[i] = false;
            }
            _lastDeathFrameBySlot.Clear();
            _hasTriggered = false;
            Events = new List<WardenObjectiveEventData>();
            if (hadState)
            {
                Sync();
            }
        }

        internal bool ContainsSlot(int slot) => IsValidPlayerSlot(slot) && _slots[slot];

        /// <summary>
        /// The out counts are filled even on early returns. Returns true once per arming, when the
        /// slot is a member, was not handled this frame, and after marking it the down count
        /// reaches the member count. For example, with members {0, 2}, slot 0 dying gives 1/2 and
        /// false; slot 2 then gives 2/2, true, and the latch is set.
        /// </summary>
        internal bool TryMarkPlayerDownAndCheckAll(int slot, int frame, out int markedCount, out int downCount)
        {
            markedCount = Count;
            downCount = GetDownCount();
            if (!IsValidPlayerSlot(slot) || !_slots[slot] || _hasTriggered)
            {
                return false;
            }
            if (_lastDeathFrameBySlot.TryGetValue(slot, out int lastFrame) && lastFrame == frame)
            {
                return false;
            }

            _lastDeathFrameBySlot[slot] = frame;
            _downSlots[slot] = true;
            downCount = GetDownCount();
            markedCount = Count;
            // Keeps an empty group from ever counting as all down.
            if (markedCount <= 0 || downCount < markedCount)
            {
                return false;
            }

            _hasTriggered = true;
            return true;
        }

        /// <summary>
        /// Clears down marks, death frames and the latch but keeps membership. An empty list leaves
        /// the previous events in place; otherwise Events refers to the caller's list itself.
        /// </summary>
        internal void Rearm(List<WardenObjectiveEventData> events)
        {
            _hasTriggered = false;
            _lastDeathFrameBySlot.Clear();
            for (int i = 0; i < _downSlots.Length; i++)
            {
                _downSlots[i] = false;
            }
            if (events.Count > 0)
            {
                Events = events;
            }
        }

        private int GetDownCount()
        {
            int result = 0;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] && _downSlots[i])
                {
                    result++;
                }
            }
            return result;
        }

        internal int Count
        {
            get
            {
                int result = 0;
                for (int i = 0; i < _slots.Length; i++)
                {
                    if (_slots[i])
                    {
                        result++;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Goes through Sync, so the cleared state is sent only when running as host.
        /// </summary>
        internal void ResetSynced()
        {
            Reset();
            Sync();
        }

        internal void ResetUnsynced()
        {
            Reset();
            // Hands the cleared state to SetStateUnsynced instead of SetState.
            _stateReplicator?.SetStateUnsynced(GetSyncState());
        }

        private void Reset()
        {
            Enabled = false;
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = false;
                _downSlots[i] = false;
            }
            _lastDeathFrameBySlot.Clear();
            _hasTriggered = false;
            Events = new List<WardenObjectiveEventData>();
        }

        private void Sync()
        {
            // On clients the call is logged and dropped; local fields may already have changed but
            // nothing is replicated.
            if (!SNet.IsMaster)
            {
                MELDARIARuntime.Log?.LogWarning("MELDARIA Type 2005 all-down event group sync blocked on client; state changes must be executed by host.");
                return;
            }

            _stateReplicator?.SetState(GetSyncState());
        }

        private void OnStateChanged(MELDARIAAllDownEventGroupReplicationState oldState, MELDARIAAllDownEventGroupReplicationState newState, bool isRecall)
        {
            // Only recalled states are applied. Down marks, events and the latch are not in the
            // state and are left untouched.
            if (!isRecall)
            {
                return;
            }

            Enabled = newState.enabled;
            _slots[0] = newState.checkP1;
            _slots[1] = newState.checkP2;
            _slots[2] = newState.checkP3;
            _slots[3] = newState.checkP4;
        }

        private MELDARIAAllDownEventGroupReplicationState GetSyncState() => new MELDARIAAllDownEventGroupReplicationState
        {
            enabled = Enabled,
            checkP1 = _slots[0],
            checkP2 = _slots[1],
            checkP3 = _slots[2],
            checkP4 = _slots[3]
        };

        /// <summary>
        /// Returns null if a replicator cannot be created yet, the allotted id is 0, or creation
        /// fails; the manager retries on later calls.
        /// </summary>
        internal static MELDARIAAllDownEventGroup? Instantiate()
        {
            if (!MELDARIAStateReplicatorCompat.CanCreateReplicator("MELDARIA Type 2005"))
            {
                return null;
            }
            uint replicatorID = ExtraObjectiveSetup.EOSNetworking.AllotForeverReplicatorID();
            if (replicatorID == 0)
            {
                MELDARIARuntime.Log?.LogError("MELDARIA Type 2005 could not allocate a network replicator id.");
                return null;
            }

            var group = new MELDARIAAllDownEventGroup();
            group._stateReplicator = MELDARIAStateReplicatorCompat.Create<MELDARIAAllDownEventGroupReplicationState>(replicatorID, default, LifeTimeType.Forever, "MELDARIA Type 2005");
            if (group._stateReplicator == null)
            {
                return null;
            }

            group._stateReplicator.OnStateChanged += group.OnStateChanged;
            // Uses the unsynced reset so setting up a group goes through SetStateUnsynced rather
            // than SetState.
            group.ResetUnsynced();
            return group;
        }

        private static bool IsValidPlayerSlot(int slot)
        {
            return slot >= 0 && slot < MaxPlayers;
        }

    }
}
