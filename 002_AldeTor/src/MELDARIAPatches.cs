/*
 * Registers three Harmony hooks. A prefix on ReplicatorHandshake.UpdateDestroyed lets the
 * replicator compatibility check decide whether the original runs. Postfixes on PLOC_Downed's
 * CommonEnter and CommonExit forward a player going down or being revived to the revive and death
 * event-group managers. Exceptions are caught and reported through WarnOnce under a key for each
 * hook.
 */
using Agents;
using FloLib.Networks.Replications;
using HarmonyLib;
using SNetwork;
using System;
using UnityEngine;

namespace AldeTor
{
    [HarmonyPatch(typeof(ReplicatorHandshake), "UpdateDestroyed")]
    internal static class MELDARIAReplicatorCleanupPatch
    {
        /// <summary>
        /// When the compatibility check returns false, Harmony skips the original UpdateDestroyed
        /// for this id.
        /// </summary>
        private static bool Prefix(ReplicatorHandshake __instance, uint id)
        {
            return MELDARIAStateReplicatorCompat.ShouldNotifyDestroyed(__instance, id);
        }
    }

    [HarmonyPatch(typeof(PLOC_Downed), "CommonEnter")]
    internal static class MELDARIAReviveDownStatePatch
    {
        private static void Postfix(PLOC_Downed __instance)
        {
            try
            {
                // On going down the revive manager is called before the death manager; on revival
                // the order is reversed.
                MELDARIAReviveEventGroupManager.Current.OnPlayerDown(__instance.m_owner);
                MELDARIADeathEventGroupManager.Current.OnPlayerDown(__instance.m_owner);
            }
            catch (Exception ex)
            {
                // Uses a key separate from the revive hook, so failures in the two hooks are
                // reported independently.
                MELDARIAReviveEventGroupManager.Current.WarnOnce("down-state-hook", "MELDARIA revive down state callback failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PLOC_Downed), "CommonExit")]
    internal static class MELDARIAReviveCompletedStatePatch
    {
        private static void Postfix(PLOC_Downed __instance)
        {
            try
            {
                // Only a non-null, living owner counts as revived; otherwise no revive callbacks
                // or immunity run.
                if (__instance.m_owner == null || !__instance.m_owner.Alive)
                    return;

                MELDARIADeathEventGroupManager.Current.OnPlayerRevived(__instance.m_owner);
                MELDARIAReviveEventGroupManager.Current.OnPlayerRevived(__instance.m_owner);
                // Laser immunity is granted only after both event managers have handled the
                // revive.
                MELDARIALaserDamageProtection.GrantRevivedLaserImmunity(__instance.m_owner);
            }
            catch (Exception ex)
            {
                MELDARIAReviveEventGroupManager.Current.WarnOnce("revive-state-hook", "MELDARIA revive completed state callback failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
