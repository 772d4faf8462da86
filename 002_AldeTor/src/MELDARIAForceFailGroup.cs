using System;
using FloLib.Networks.Replications;
using Player;
using SNetwork;

namespace AldeTor
{
    /// <summary>
    /// Up to four checked player slots and an enabled flag, replicated through FloLib in the same
    /// state struct as MELDARIAAllDownEventGroup.
    /// </summary>
    internal sealed class MELDARIAForceFailGroup
    {
        private readonly bool[] _slots = new bool[MELDARIALimits.MaxPlayers];
        private StateReplicator<MELDARIAAllDownEventGroupReplicationState>? _stateReplicator;

        internal bool Enabled { get; private set; }

        internal int Count => _slots.Count(inGroup => inGroup);

        private MELDARIAForceFailGroup()
        {
        }

        internal void AddSlot(int slot)
        {
            if (slot < 0 || slot >= _slots.Length)
            {
                MELDARIARuntime.Log?.LogError($"MELDARIA FF invalid player slot index {slot}; expected [0, {_slots.Length}).");
                return;
            }

            // The first member makes the group checked; later members keep whatever Toggle set.
            Enabled |= Count == 0;
            _slots[slot] = true;
            Sync();
        }

        internal void Toggle(bool enabled)
        {
            Enabled = enabled;
            Sync();
        }

        /// <summary>
        /// A member with no player agent in the level counts as not alive.
        /// </summary>
        internal bool AnyMemberAlive()
        {
            foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player != null && player.Alive && _slots[player.PlayerSlotIndex])
                {
                    return true;
                }
            }
            return false;
        }

        internal void ResetSynced()
        {
            Reset();
            Sync();
        }

        internal void ResetUnsynced()
        {
            Reset();
            _stateReplicator?.SetStateUnsynced(GetSyncState());
        }

        private void Reset()
        {
            Enabled = false;
            Array.Clear(_slots);
        }

        private void Sync()
        {
            // The FF events run on the master only, so only the master sends.
            if (SNet.IsMaster)
            {
                _stateReplicator?.SetState(GetSyncState());
            }
        }

        private void OnStateChanged(MELDARIAAllDownEventGroupReplicationState oldState, MELDARIAAllDownEventGroupReplicationState newState, bool isRecall)
            => (Enabled, _slots[0], _slots[1], _slots[2], _slots[3]) = (newState.enabled, newState.checkP1, newState.checkP2, newState.checkP3, newState.checkP4);

        private MELDARIAAllDownEventGroupReplicationState GetSyncState()
            => new() { enabled = Enabled, checkP1 = _slots[0], checkP2 = _slots[1], checkP3 = _slots[2], checkP4 = _slots[3] };

        internal static MELDARIAForceFailGroup? Instantiate()
        {
            // Checked before an id is allotted, so every peer allots the same ids in the same order.
            if (!MELDARIAStateReplicatorCompat.CanCreateReplicator("MELDARIA FF"))
                return null;
            uint replicatorID = ExtraObjectiveSetup.EOSNetworking.AllotForeverReplicatorID();
            var replicator = replicatorID == 0 ? null
                : MELDARIAStateReplicatorCompat.Create<MELDARIAAllDownEventGroupReplicationState>(replicatorID, default, LifeTimeType.Forever, "MELDARIA FF");
            if (replicator == null)
            {
                MELDARIARuntime.Log?.LogError("MELDARIA FF could not create its network replicator.");
                return null;
            }

            var group = new MELDARIAForceFailGroup { _stateReplicator = replicator };
            replicator.OnStateChanged += group.OnStateChanged;
            group.ResetUnsynced();
            return group;
        }
    }
}
