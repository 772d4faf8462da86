/*
 * Prefix on WardenObjectiveManager.CheckExpeditionFailed that, when MELDARIAForceFailManager
 * reports its check enabled and the level force-failed, sets the result to true and skips the
 * native check. In every other case, including an exception (which is throttle-logged), the native
 * check decides.
 */
using System;
using HarmonyLib;

namespace AldeTor
{
    [HarmonyPatch(typeof(WardenObjectiveManager), nameof(WardenObjectiveManager.CheckExpeditionFailed))]
    internal static class WardenObjectiveManager_CheckExpeditionFailed_MELDARIAForceFailPatch
    {
        private static bool Prefix(ref bool __result)
        {
            try
            {
                if (!MELDARIAForceFailManager.Current.IsCheckEnabled())
                {
                    return true;
                }

                if (MELDARIAForceFailManager.Current.CheckLevelForceFailed())
                {
                    __result = true;
                    MELDARIARuntime.Log?.LogMessage("MELDARIA FF condition satisfied; expedition forced failed.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                MELDARIARuntime.LogThrottled($"MELDARIA FF CheckExpeditionFailed patch failed: {ex.Message}");
            }

            return true;
        }
    }
}
