/*
 * Harmony patches on the Trigger methods of three world event trigger classes. Each one pushes a
 * trigger scope before Trigger runs and disposes it in a finalizer. Code that runs during Trigger
 * can therefore read MELDARIAType2003TriggerScope.Current to learn what fired it. The collision
 * trigger records its collider and world position as well as the player, while the look-at and
 * interact triggers record only the player. MELDARIAType2003PlayerResolver turns the network
 * player into a PlayerAgent, or null when none is available.
 */
using GameData;
using HarmonyLib;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace AldeTor;

[HarmonyPatch(typeof(LG_CollisionWorldEventTrigger), nameof(LG_CollisionWorldEventTrigger.Trigger))]
internal static class MELDARIAType2003_CollisionWorldEventTriggerPatch
{
    /// <summary>
    /// The scope travels to the finalizer through Harmony's __state out parameter.
    /// </summary>
    private static void Prefix(LG_CollisionWorldEventTrigger __instance, SNet_Player source, out MELDARIAType2003TriggerScope? __state)
    {
        __state = MELDARIAType2003TriggerScope.PushCollider(
            nameof(LG_CollisionWorldEventTrigger),
            MELDARIAType2003PlayerResolver.GetPlayerAgent(source),
            __instance.m_collider,
            __instance.transform.position);
    }

    /// <summary>
    /// The finalizer runs whether or not Trigger throws, so the scope is popped in both cases.
    /// </summary>
    private static void Finalizer(MELDARIAType2003TriggerScope? __state)
    {
        __state?.Dispose();
    }
}

[HarmonyPatch(typeof(LG_LookatWorldEventTrigger), nameof(LG_LookatWorldEventTrigger.Trigger))]
internal static class MELDARIAType2003_LookatWorldEventTriggerPatch
{
    private static void Prefix(SNet_Player source, out MELDARIAType2003TriggerScope? __state)
    {
        __state = MELDARIAType2003TriggerScope.PushPlayer(
            nameof(LG_LookatWorldEventTrigger),
            MELDARIAType2003PlayerResolver.GetPlayerAgent(source));
    }

    private static void Finalizer(MELDARIAType2003TriggerScope? __state)
    {
        __state?.Dispose();
    }
}

[HarmonyPatch(typeof(LG_InteractWorldEventTrigger), nameof(LG_InteractWorldEventTrigger.Trigger))]
internal static class MELDARIAType2003_InteractWorldEventTriggerPatch
{
    private static void Prefix(SNet_Player source, out MELDARIAType2003TriggerScope? __state)
    {
        __state = MELDARIAType2003TriggerScope.PushPlayer(
            nameof(LG_InteractWorldEventTrigger),
            MELDARIAType2003PlayerResolver.GetPlayerAgent(source));
    }

    private static void Finalizer(MELDARIAType2003TriggerScope? __state)
    {
        __state?.Dispose();
    }
}

internal static class MELDARIAType2003PlayerResolver
{
    internal static Player.PlayerAgent? GetPlayerAgent(SNet_Player source)
    {
        // A null result still produces a scope with no player. Consumers of that scope then find
        // no players from it.
        if (source == null || !source.HasPlayerAgent)
        {
            return null;
        }

        try
        {
            // TryCast gives null when the agent is not a PlayerAgent, and any exception is also
            // turned into null.
            return source.PlayerAgent?.TryCast<Player.PlayerAgent>();
        }
        catch
        {
            return null;
        }
    }
}
