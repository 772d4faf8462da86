/*
 * Singleton that logs network-state events with the current SNet master and lobby flags attached,
 * and gates state writes. CanMasterWrite returns true on the master; on a client it logs the owner
 * and operation as a blocked write and returns false. The other methods only log replicator
 * creation or failure, state recalls and level boundaries, all through the nullable
 * MELDARIARuntime.Log, so nothing is written while that is null.
 */
using SNetwork;

namespace AldeTor
{
    internal sealed class MELDARIANetworkStateAudit
    {
        /// <summary>
        /// Built once when the type is first used; the private constructor keeps it the only
        /// instance.
        /// </summary>
        public static MELDARIANetworkStateAudit Current { get; } = new();

        private MELDARIANetworkStateAudit()
        {
        }

        internal bool CanMasterWrite(string owner, string operation)
        {
            if (SNet.IsMaster)
            {
                return true;
            }

            MELDARIARuntime.Log?.LogWarning($"MELDARIA network audit blocked client state write: Owner={owner}, Operation={operation}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
            return false;
        }

        internal void ReplicatorCreated(string owner, uint id, string lifetime)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA network audit replicator created: Owner={owner}, ID={id}, Lifetime={lifetime}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
        }

        internal void ReplicatorFailed(string owner, string reason)
        {
            MELDARIARuntime.Log?.LogError($"MELDARIA network audit replicator failed: Owner={owner}, Reason={reason}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
        }

        internal void StateRecall(string owner, string fromState, string toState)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA network audit state recall: Owner={owner}, {fromState} => {toState}, IsMaster={SNet.IsMaster}.");
        }

        internal void OnLevelBoundary(string stage)
        {
            MELDARIARuntime.Log?.LogMessage($"MELDARIA network audit level boundary: {stage}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
        }
    }
}
