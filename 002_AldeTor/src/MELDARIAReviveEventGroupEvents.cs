/*
 * Registers or disables revive event groups from custom warden objective events. Register returns
 * early unless EnsureHostExecution allows it. A disabled event turns off the group keyed by its
 * type and Count. A missing sidecar definition triggers a keyed warning. Otherwise the manager
 * receives the sidecar's type, count, resolved players, wrapped events and definition id. Unlike
 * the carrier check, players are not filtered by Alive. They come from the current trigger scope
 * if one exists, otherwise from a radius around a position, otherwise from everyone in the level.
 * MELDARIAReviveEventGroup holds one group's state, with per-slot player and callback arrays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AssetShards;
using Agents;
using Player;
using GameData;
using SNetwork;
using UnityEngine;

namespace AldeTor;

internal static class MELDARIAReviveEventGroupEvents
{
    internal static void Register(WardenObjectiveEventData eventData)
    {
        if (!MELDARIANetworkEventProxy.EnsureHostExecution((MELDARIACustomEventType)eventData.Type, eventData))
        {
            return;
        }

        if (!eventData.Enabled)
        {
            // When the event is disabled, nothing is registered; the group identified by type and
            // Count is disabled instead.
            MELDARIAReviveEventGroupManager.Current.Disable((int)eventData.Type, eventData.Count);
            return;
        }

        if (!MELDARIAReviveSidecarStore.TryGet(eventData, out MELDARIAReviveEventData data))
        {
            MELDARIAReviveEventGroupManager.Current.WarnOnce(
                key: $"missing-definition-{(int)eventData.Type}-{eventData.Count}",
                message: $"MELDARIA revive event registration skipped: Type={(int)eventData.Type}, Count={eventData.Count}, Position={eventData.Position}, Radius={eventData.FogTransitionDuration}. No matching Events definition after disk refresh. Use unique Type/Count/Enabled/Position/FogTransitionDuration values.");
            return;
        }

        MELDARIAReviveEventGroupManager.Current.Register(
            data.EventType,
            data.Count,
            ResolvePlayers(eventData, data),
            data.Events,
            data.DefinitionId);
    }

    private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, MELDARIAReviveEventData data)
    {
        MELDARIAType2003TriggerScope? context = MELDARIAType2003TriggerScope.Current;
        // A context that yields no players still wins here. An empty list is passed to Register,
        // with no fallback to radius or all players.
        if (context is not null)
        {
            return ResolvePlayersFromContext(context);
        }

        // FogTransitionDuration is used as the radius, with sidecar values taking priority.
        // Example: radius 10 keeps players within 10 units of the origin, while 0 or a negative
        // value selects all players.
        float radius = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
        Vector3 origin = data.HasPosition ? data.Position : eventData.Position;
        return radius > 0f
            ? GetPlayersInRadius(origin, radius)
            : GetAllPlayers();
    }

    private static List<PlayerAgent> ResolvePlayersFromContext(MELDARIAType2003TriggerScope context)
    {
        if (context.Collider != null)
        {
            List<PlayerAgent> inside = new();
            foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
            {
                // Dead players are kept on purpose by every branch of this class.
                if (player == null)
                {
                    continue;
                }

                try
                {
                    if (LevelGeneration.LG_CollisionWorldEventTrigger.IsInside(context.Collider, player.Position))
                    {
                        inside.Add(player);
                    }
                }
                catch
                {
                    // The inner try means a failing bounds check skips only that player and does
                    // not abort the whole resolution.
                    try
                    {
                        if (context.Collider.bounds.Contains(player.Position))
                        {
                            inside.Add(player);
                        }
                    }
                    catch
                    {
                        // Defensive context filter; skip the player if the collider data is unavailable.
                    }
                }
            }

            return inside;
        }

        if (context.HasRadius)
        {
            return GetPlayersInRadius(context.Position, context.Radius);
        }

        if (context.TriggeringPlayer != null)
        {
            return new() { context.TriggeringPlayer };
        }

        return new();
    }

    private static List<PlayerAgent> GetPlayersInRadius(Vector3 origin, float radius)
    {
        float radiusSqr = radius * radius;
        List<PlayerAgent> players = new();
        foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player == null)
            {
                continue;
            }

            if ((player.Position - origin).sqrMagnitude <= radiusSqr)
            {
                players.Add(player);
            }
        }

        return players;
    }

    private static List<PlayerAgent> GetAllPlayers()
    {
        List<PlayerAgent> players = new();
        foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null)
            {
                players.Add(player);
            }
        }

        return players;
    }
}

internal sealed class MELDARIAReviveEventGroup
{
    internal readonly MELDARIAReviveGroupState State;
    internal MELDARIAReviveDefinitionId DefinitionId;
    internal List<WardenObjectiveEventData> Events = new();
    /// <summary>
    /// Both arrays are sized MaxPlayers and indexed by player slot.
    /// </summary>
    internal readonly PlayerAgent?[] Players = new PlayerAgent?[MELDARIALimits.MaxPlayers];
    internal readonly string?[] LastCallbackResults = new string?[MELDARIALimits.MaxPlayers];

    internal MELDARIAReviveEventGroup(bool requireAllAlive)
    {
        State = new MELDARIAReviveGroupState(requireAllAlive);
    }

    /// <summary>
    /// Matches only when the group is enabled, the state includes the slot, and the stored player
    /// at that slot has the same Pointer as the given player.
    /// </summary>
    internal bool Contains(PlayerAgent player, int slot)
    {
        return State.Enabled
            && State.Contains(slot)
            && Players[slot] is not null
            && Players[slot]!.Pointer == player.Pointer;
    }

    internal void Clear()
    {
        State.Clear();
        Array.Clear(Players, 0, Players.Length);
        Array.Clear(LastCallbackResults, 0, LastCallbackResults.Length);
        // A new list replaces the old one instead of clearing it, so a list handed out earlier is
        // left untouched.
        Events = new();
        DefinitionId = default;
    }
}
