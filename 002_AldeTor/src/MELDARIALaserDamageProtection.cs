/*
 * Gives a locally owned player a two-second window after a revive in which laser damage is
 * skipped, keyed by Unity instance id. Dead or downed players are always skipped and lose any
 * pending window.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace AldeTor;

internal static class MELDARIALaserDamageProtection
{
    private const float RevivedLaserImmunityDuration = 2f;
    private static readonly Dictionary<int, float> RevivedLaserImmunityUntil = new();

    internal static bool ShouldSkipDamage(PlayerAgent player)
    {
        int playerId = player.GetInstanceID();
        if (!player.Alive || player.Locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed)
        {
            RevivedLaserImmunityUntil.Remove(playerId);
            return true;
        }

        if (!RevivedLaserImmunityUntil.TryGetValue(playerId, out float immunityUntil))
        {
            return false;
        }

        // Example: a grant at Time.time 100 sets 102, so a check at 101.5 skips damage, while the
        // first check at 102 or later removes the entry and lets damage through.
        if (Time.time < immunityUntil)
        {
            return true;
        }

        RevivedLaserImmunityUntil.Remove(playerId);
        return false;
    }

    internal static void GrantRevivedLaserImmunity(PlayerAgent player)
    {
        if (player == null || !player.Owner.IsLocal)
        {
            return;
        }

        try
        {
            RevivedLaserImmunityUntil[player.GetInstanceID()] = Time.time + RevivedLaserImmunityDuration;
        }
        catch (Exception ex)
        {
            MELDARIARuntime.LogThrottled("LaserRoom revive immunity failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
