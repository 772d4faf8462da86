/*
 * Forwards warden objective event data to the current laser room manager's enable handler.
 */
using Agents;
using Enemies;
using GameData;
using Player;
using UnityEngine;

namespace AldeTor;

internal static class MELDARIALaserRoomEvents
{
    internal static void ToggleLaserRoom(WardenObjectiveEventData eventData)
    {
        MELDARIALaserRoomManager.Current.SetLaserEnabledFromEvent(eventData);
    }
}
