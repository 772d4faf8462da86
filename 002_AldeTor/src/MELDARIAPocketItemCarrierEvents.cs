/*
 * Runs a conditional wrapper event. It finds the sidecar data attached to the event, picks which
 * players to check, and tests whether any of them carries the pocket item whose tag the bridge
 * reports. The wrapped events run only when that result equals RequireAnyCarrier. Players are
 * chosen in this order: the sidecar's explicit zone scope, then the trigger scope currently on the
 * stack, then the event's own zone fields when they differ from defaults, and finally every living
 * player.
 */
using System;
using System.Collections.Generic;
using Agents;
using AIGraph;
using GameData;
using LevelGeneration;
using Player;
using UnityEngine;

namespace AldeTor;

internal static class MELDARIAPocketItemCarrierEvents
{
    internal static void CheckCarrierInScope(WardenObjectiveEventData eventData)
    {
        // Without sidecar data nothing runs. Only a warning is logged.
        if (!MELDARIAType2003SidecarStore.TryGet(eventData, out MELDARIAType2003EventData data))
        {
            MELDARIARuntime.Log?.LogWarning("MELDARIA Type 2003 skipped because TargetItemIndex/Events sidecar data was not captured. This usually means the game is not running the MELDARIA build that contains Type 2003, or the JSON was loaded before MELDARIA could attach sidecar data. Install the latest DLL and keep the Type 2003 JSON in a scanned Custom/GameData JSON file.");
            return;
        }

        List<PlayerAgent> players = ResolvePlayers(eventData, data);
        bool anyCarrier = false;
        // If no tag is found, anyCarrier stays false. In that case the wrapped events still run
        // when RequireAnyCarrier is false.
        if (AWOPocketItemsBridge.TryGetPocketItemTag(data.TargetItemIndex, out string tag))
        {
            foreach (PlayerAgent player in players)
            {
                if (IsCarrierWithTag(player, tag))
                {
                    anyCarrier = true;
                    break;
                }
            }
        }

        // Example: one carrier present with RequireAnyCarrier true passes. No carrier with
        // RequireAnyCarrier true fails. No carrier with RequireAnyCarrier false passes.
        if (anyCarrier != data.RequireAnyCarrier)
        {
            MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2003 condition failed. TargetItemIndex={data.TargetItemIndex}, RequireAnyCarrier={data.RequireAnyCarrier}, PlayersChecked={players.Count}.");
            return;
        }

        MELDARIARuntime.Log?.LogDebug($"MELDARIA Type 2003 condition passed. TargetItemIndex={data.TargetItemIndex}, RequireAnyCarrier={data.RequireAnyCarrier}, PlayersChecked={players.Count}, Events={data.Events.Count}.");
        foreach (WardenObjectiveEventData wrappedEvent in data.Events)
        {
            // Wrapped events are executed one by one, in list order.
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(wrappedEvent, eWardenObjectiveEventTrigger.None, true, 0f);
        }
    }

    private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, MELDARIAType2003EventData data)
    {
        if (data.HasExplicitScope)
        {
            // Each field falls back to the event's value on its own. Example: if only Layer is set
            // in the sidecar, the dimension, zone and count come from eventData.
            LG_LayerType layer = data.HasLayer ? data.Layer : eventData.Layer;
            eDimensionIndex dim = data.HasDimensionIndex ? data.DimensionIndex : eventData.DimensionIndex;
            eLocalZoneIndex zone = data.HasLocalIndex ? data.LocalIndex : eventData.LocalIndex;
            int count = data.HasCount ? data.Count : eventData.Count;
            // The area filter is applied only when the sidecar itself sets Count.
            return GetPlayersInZoneArea(dim, layer, zone, data.HasCount, count);
        }

        MELDARIAType2003TriggerScope? context = MELDARIAType2003TriggerScope.Current;
        if (context is not null)
        {
            // An empty result from the context does not stop the search. The zone and all-player
            // steps are still tried.
            List<PlayerAgent> contextual = ResolvePlayersFromContext(context);
            if (contextual.Count > 0)
            {
                return contextual;
            }
        }

        if (HasUsefulGenericZone(eventData))
        {
            // Here a nonzero Count both turns on the area filter and names the area index.
            return GetPlayersInZoneArea(eventData.DimensionIndex, eventData.Layer, eventData.LocalIndex, eventData.Count != 0, eventData.Count);
        }

        return GetAllPlayers();
    }

    private static List<PlayerAgent> ResolvePlayersFromContext(MELDARIAType2003TriggerScope context)
    {
        // Context is checked in a fixed order: collider first, then radius, then the triggering
        // player alone.
        if (context.Collider != null)
        {
            List<PlayerAgent> inside = new();
            foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                try
                {
                    // If IsInside throws, the collider's axis-aligned bounds are used instead. The
                    // bounds box can include points outside the collider's actual shape.
                    if (LG_CollisionWorldEventTrigger.IsInside(context.Collider, player.Position))
                    {
                        inside.Add(player);
                    }
                }
                catch
                {
                    if (context.Collider!.bounds.Contains(player.Position))
                    {
                        inside.Add(player);
                    }
                }
            }

            return inside;
        }

        if (context.HasRadius)
        {
            float radiusSqr = context.Radius * context.Radius;
            List<PlayerAgent> inside = new();
            foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                // Squared distances avoid a square root. Example: with radius 5 the limit is 25,
                // so a player offset by (3,4,0) is at 25 and is included.
                if ((player.Position - context.Position).sqrMagnitude <= radiusSqr)
                {
                    inside.Add(player);
                }
            }

            return inside;
        }

        if (context.TriggeringPlayer != null)
        {
            // This branch does not check Alive, unlike the collider and radius branches.
            return new() { context.TriggeringPlayer };
        }

        return new();
    }

    private static bool HasUsefulGenericZone(WardenObjectiveEventData eventData)
    {
        // The defaults Zone_0, count 0, MainLayer and Reality are treated as "unset". An event
        // that really targets exactly that zone and area therefore falls through to all players.
        return eventData.LocalIndex != eLocalZoneIndex.Zone_0
            || eventData.Count != 0
            || eventData.Layer != LG_LayerType.MainLayer
            || eventData.DimensionIndex != eDimensionIndex.Reality;
    }

    private static List<PlayerAgent> GetAllPlayers()
    {
        List<PlayerAgent> players = new();
        foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Alive)
            {
                players.Add(player);
            }
        }

        return players;
    }

    private static List<PlayerAgent> GetPlayersInZoneArea(eDimensionIndex dim, LG_LayerType layer, eLocalZoneIndex zone, bool hasArea, int areaIndex)
    {
        List<PlayerAgent> players = new();
        foreach (PlayerAgent? player in PlayerManager.PlayerAgentsInLevel)
        {
            // Dead players, and players without a course node, are never counted as in the zone.
            if (player == null || !player.Alive || player.CourseNode is null)
            {
                continue;
            }

            try
            {
                AIG_CourseNode node = player.CourseNode;
                if (node.LayerType != layer)
                {
                    continue;
                }

                LG_Zone? playerZone = node.m_zone;
                if (playerZone == null || playerZone.DimensionIndex != dim || playerZone.LocalIndex != zone)
                {
                    continue;
                }

                if (hasArea)
                {
                    LG_Area? playerArea = node.m_area;
                    // GetAreaIndex returns -1 when the area is not found, which never equals a
                    // non-negative areaIndex. Example: areaIndex 2 matches the third entry of
                    // zone.m_areas.
                    if (playerArea == null || GetAreaIndex(playerZone, playerArea) != areaIndex)
                    {
                        continue;
                    }
                }

                players.Add(player);
            }
            catch
            {
                // Optional scope resolver: skip the player if course-node data is unavailable.
            }
        }

        return players;
    }

    private static int GetAreaIndex(LG_Zone zone, LG_Area area)
    {
        try
        {
            int index = 0;
            foreach (LG_Area? zoneArea in zone.m_areas)
            {
                // Areas are matched by Pointer rather than by managed reference. Null entries
                // still advance the index, so positions match the list order.
                if (zoneArea != null && zoneArea.Pointer == area.Pointer)
                {
                    return index;
                }

                index++;
            }
        }
        catch
        {
            // Optional helper; zone scanning can fail if area data are unavailable.
        }

        return -1;
    }

    private static bool IsCarrierWithTag(PlayerAgent player, string tag)
    {
        // A blank tag never matches anyone.
        if (string.IsNullOrWhiteSpace(tag))
        {
            return false;
        }

        // A player matches if the tag equals their PlayerName or their owner's name, ignoring
        // case.
        if (string.Equals(player.PlayerName, tag, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            if (player.Owner != null && string.Equals(player.Owner.GetName(), tag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // Optional bridge: the owner name lookup may fail.
        }

        return false;
    }
}
