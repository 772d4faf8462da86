/*
 * Runs the Type 2004 event: on the host, it either disables a numbered death event group or adds a
 * set of living players to it along with the group's nested events. Event data comes from
 * MELDARIAType2004SidecarStore when a sidecar entry exists, and otherwise from the vanilla event
 * fields with an empty event list. Players are chosen in this order: the active
 * MELDARIAType2003TriggerScope, then a radius around a position, then every living player in the
 * level.
 */
using System.Collections.Generic;
using Agents;
using GameData;
using LevelGeneration;
using Player;
using UnityEngine;

namespace AldeTor;

/// <summary>
/// Handles MELDARIA_AddPlayersToDeathEventGroup (Type 2004).
///
/// Adds players to a dynamic death-triggered event group. When one of those players dies,
/// the group's nested events are executed. A disabled event disables and clears the group.
///
/// Nested Events are parsed through MELDARIAType2004SidecarStore because vanilla
/// WardenObjectiveEventData does not keep nested Events.
/// </summary>
internal static class MELDARIADeathEventGroupEvents
{
    internal static void AddPlayersToDeathEventGroup(WardenObjectiveEventData eventData)
    {
        // Nothing runs unless EnsureHostExecution returns true for this event.
        if (!MELDARIANetworkEventProxy.EnsureHostExecution(MELDARIACustomEventType.MELDARIA_AddPlayersToDeathEventGroup, eventData))
            return;

        if (!MELDARIAType2004SidecarStore.TryGet(eventData, out var data))
        {
            // This is the fallback when no sidecar exists. HasPosition is forced true, so the
            // vanilla Position is always used. FogTransitionDuration counts as a radius only when
            // it is above zero.
            data = new MELDARIAType2004EventData
            {
                Count = eventData.Count,
                Enabled = eventData.Enabled,
                Position = eventData.Position,
                HasPosition = true,
                FogTransitionDuration = eventData.FogTransitionDuration,
                HasFogTransitionDuration = eventData.FogTransitionDuration > 0f,
                Events = new List<WardenObjectiveEventData>()
            };
        }

        if (!data.Enabled)
        {
            // Count is used as the group identifier, so disabling affects group data.Count
            // whatever the other fields hold.
            MELDARIADeathEventGroupManager.Current.SetGroupEnabled(data.Count, false);
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2004 death event group {data.Count} disabled and cleared.");
            return;
        }

        var players = ResolvePlayers(eventData, data);
        // The returned count can be lower than players.Count, and the log shows both numbers.
        var added = MELDARIADeathEventGroupManager.Current.AddPlayersToGroup(data.Count, players, data.Events, data.DefinitionId);

        MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2004 death event group {data.Count}: added {added}/{players.Count} player(s), Events={data.Events.Count}.");
    }

    private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, MELDARIAType2004EventData data)
    {
        // A trigger scope is used only when it yields at least one player. An empty result falls
        // through to the radius or all-player rules below.
        var context = MELDARIAType2003TriggerScope.Current;

        if (context != null)
        {
            var contextPlayers = ResolvePlayersFromContext(context);

            if (contextPlayers.Count > 0)
                return contextPlayers;
        }

        // Sidecar values win only when their key was present. For example, an explicit
        // FogTransitionDuration of 0 gives radius 0, which selects all players instead of falling
        // back to the vanilla value.
        float radius = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
        Vector3 position = data.HasPosition ? data.Position : eventData.Position;

        // A radius of 8 keeps living players within 8 units of position. A radius of zero or less
        // adds every living player.
        if (radius > 0f)
            return GetPlayersInRadius(position, radius);

        return GetAllPlayers();
    }

    private static List<PlayerAgent> ResolvePlayersFromContext(MELDARIAType2003TriggerScope context)
    {
        // A collider takes priority over the scope's radius and triggering player, even if no
        // player is inside it.
        if (context.Collider != null)
        {
            var results = new List<PlayerAgent>();

            foreach (var player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player == null || !player.Alive)
                    continue;

                try
                {
                    if (LG_CollisionWorldEventTrigger.IsInside(context.Collider, player.Position))
                        results.Add(player);
                }
                catch
                {
                    // If the trigger test throws, the collider's axis-aligned bounds are used
                    // instead. These can include players outside an irregular shape.
                    try
                    {
                        if (context.Collider.bounds.Contains(player.Position))
                            results.Add(player);
                    }
                    catch
                    {
                        // Keep this non-fatal.
                    }
                }
            }

            return results;
        }

        if (context.HasRadius)
            return GetPlayersInRadius(context.Position, context.Radius);

        // The triggering player is the last resort and is used only while still alive.
        if (context.TriggeringPlayer != null && context.TriggeringPlayer.Alive)
            return new List<PlayerAgent> { context.TriggeringPlayer };

        return new List<PlayerAgent>();
    }

    private static List<PlayerAgent> GetPlayersInRadius(Vector3 origin, float radius)
    {
        // Squared distances avoid a square root. With radius 8, the limit is 64, so a player
        // offset by (6, 0, 8) has sqrMagnitude 100 and is left out.
        var radiusSqr = radius * radius;
        var results = new List<PlayerAgent>();

        foreach (var player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player == null || !player.Alive)
                continue;

            if ((player.Position - origin).sqrMagnitude <= radiusSqr)
                results.Add(player);
        }

        return results;
    }

    private static List<PlayerAgent> GetAllPlayers()
    {
        var results = new List<PlayerAgent>();

        // Dead players and null entries are skipped here, just as in the radius and collider
        // searches.
        foreach (var player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Alive)
                results.Add(player);
        }

        return results;
    }
}
