using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FloLib.Networks.Replications;
using GameData;
using Il2CppInterop.Runtime.Injection;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace AldeTor;

internal enum MELDARIAEventScanState : byte
{
    Disabled,
    Waiting,
    Active
}

[StructLayout(LayoutKind.Sequential)]
internal struct MELDARIAEventScanSyncState
{
    public MELDARIAEventScanState Status;
}

/// <summary>
/// One scan zone on a rented EventScan prefab copy. The master checks the ActiveCondition every
/// frame and replicates Waiting or Active; every peer shows the state and runs the scan's events
/// on its own state change.
/// </summary>
internal sealed class MELDARIAEventScanComponent : MonoBehaviour
{
    internal MELDARIAEventScanDefinition def = null!;
    internal bool ExecuteEventsLocally;

    /// <summary>
    /// Null when Setup could not create it; such a scan is never registered.
    /// </summary>
    internal StateReplicator<MELDARIAEventScanSyncState>? StateReplicator { get; private set; }

    internal bool IsActive => StateReplicator != null && StateReplicator.State.Status == MELDARIAEventScanState.Active;

    /// <summary>
    /// Waiting and Disabled both count as inactive.
    /// </summary>
    internal bool IsInactive => !IsActive;

    /// <summary>
    /// Big pickups are addressed by their position in the level's list taken at setup, so a pickup
    /// that is carried or hidden later keeps its index.
    /// </summary>
    private List<CarryItemPickup_Core> _bigPickups = new();

    private string Owner => $"EventScan:{def.WorldEventObjectFilter}:{def.Index}";

    static MELDARIAEventScanComponent()
    {
        ClassInjector.RegisterTypeInIl2Cpp<MELDARIAEventScanComponent>();
    }

    internal void Setup()
    {
        transform.position = def.Position.ToVector3();
        _bigPickups = new List<CarryItemPickup_Core>(FindObjectsOfType<CarryItemPickup_Core>());
        uint id = ExtraObjectiveSetup.EOSNetworking.AllotReplicatorID();
        StateReplicator = id == 0 ? null : MELDARIAStateReplicatorCompat.Create(id, new MELDARIAEventScanSyncState { Status = MELDARIAEventScanState.Waiting }, LifeTimeType.Level, Owner);
        if (StateReplicator == null)
        {
            MELDARIANetworkStateAudit.Current.ReplicatorFailed(Owner, "StateReplicator creation failed");
            return;
        }

        StateReplicator.OnStateChanged += OnStateChanged;
        MELDARIANetworkStateAudit.Current.ReplicatorCreated(Owner, id, "Level");
        ApplyState(MELDARIAEventScanState.Waiting);
    }

    /// <summary>
    /// Only the master writes; the change reaches this and every other peer through OnStateChanged.
    /// </summary>
    internal void ChangeToState(MELDARIAEventScanState status)
    {
        if (StateReplicator != null && MELDARIANetworkStateAudit.Current.CanMasterWrite(Owner, $"ChangeToState:{status}"))
        {
            StateReplicator.SetState(new MELDARIAEventScanSyncState { Status = status });
        }
    }

    /// <summary>
    /// A disabled scan is not checked; event 270 alone brings it back to Waiting.
    /// </summary>
    private void Update()
    {
        if (StateReplicator == null || !SNet.IsMaster || StateReplicator.State.Status == MELDARIAEventScanState.Disabled)
        {
            return;
        }

        bool holds = ConditionHolds();
        if (holds != IsActive)
        {
            ChangeToState(holds ? MELDARIAEventScanState.Active : MELDARIAEventScanState.Waiting);
        }
    }

    /// <summary>
    /// At least RequiredPlayerCount living players and every listed big pickup within Radius of the
    /// scan's centre. A listed index with no pickup never holds.
    /// </summary>
    private bool ConditionHolds()
    {
        Vector3 center = transform.position;
        int players = 0;
        foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Alive && Vector3.Distance(player.Position, center) <= def.Radius)
            {
                players++;
            }
        }

        return players >= def.ActiveCondition.RequiredPlayerCount
            && def.ActiveCondition.RequiredBigPickupIndices.All(index => index >= 0 && index < _bigPickups.Count
                && _bigPickups[index] != null && _bigPickups[index].gameObject.activeInHierarchy
                && Vector3.Distance(_bigPickups[index].transform.position, center) <= def.Radius);
    }

    /// <summary>
    /// A recalled state is only shown; its events and the group events are not run again.
    /// </summary>
    private void OnStateChanged(MELDARIAEventScanSyncState oldState, MELDARIAEventScanSyncState newState, bool isRecall)
    {
        ApplyState(newState.Status);
        if (oldState.Status == newState.Status)
        {
            return;
        }

        MELDARIARuntime.Log?.LogMessage($"EventScan '{def.WorldEventObjectFilter}' Index={def.Index}: {oldState.Status} => {newState.Status}.");
        // Leaving Active for Waiting or Disabled runs the deactivate events.
        List<WardenObjectiveEventData>? events = newState.Status == MELDARIAEventScanState.Active ? def.EventsOnActivate
            : oldState.Status == MELDARIAEventScanState.Active ? def.EventsOnDeactivate : null;
        if (events != null && !isRecall && (ExecuteEventsLocally || SNet.IsMaster))
        {
            foreach (WardenObjectiveEventData eventData in events)
            {
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true, 0f);
            }
        }

        MELDARIAEventScanManager.Current.EvaluateIndexGroups(!isRecall);
    }

    /// <summary>
    /// A disabled scan hides its ring and text. The text shows only with ShowDisplayText.
    /// </summary>
    private void ApplyState(MELDARIAEventScanState status)
    {
        bool shown = status != MELDARIAEventScanState.Disabled;
        MELDARIAVec3 color = status == MELDARIAEventScanState.Active ? def.ColorSetting.Active : def.ColorSetting.Waiting;
        foreach (SpriteRenderer ring in GetComponentsInChildren<SpriteRenderer>(true))
        {
            ring.enabled = shown;
            ring.color = new Color(color.x, color.y, color.z, 1f);
        }

        foreach (TMPro.TMP_Text text in GetComponentsInChildren<TMPro.TMP_Text>(true))
        {
            text.text = MELDARIATextResolver.ResolveObject(def.DisplayText);
            text.gameObject.SetActive(shown && def.ShowDisplayText);
        }
    }
}
