/*
 * Harmony prefix on LG_SecurityDoor.OnSyncDoorStatusChange that runs the linked zone's
 * EventsOnUnlockDoor when a door leaves the power-generator lock for unlocked, open or opening.
 */
using GameData;
using HarmonyLib;
using LevelGeneration;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal partial class Patch_LG_SecurityDoor_Fix_EventsOnUnlockDoor_Powergenerator
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LG_SecurityDoor), nameof(LG_SecurityDoor.OnSyncDoorStatusChange))]
    private static void Pre_OnSyncDoorStatusChange_Powergenerator(LG_SecurityDoor __instance, pDoorState state, bool isRecall)
    {
        var status = state.status;
        if (status is eDoorStatus.Unlocked or eDoorStatus.Open or eDoorStatus.Opening)
        {
            // Running as a prefix, this reads m_lastState before the original method handles the
            // new state; calls flagged isRecall trigger nothing.
            if (__instance.m_lastState.status == eDoorStatus.Closed_LockedWithPowerGenerator && !isRecall)
            {
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(__instance.LinkedToZoneData.EventsOnUnlockDoor, eWardenObjectiveEventTrigger.None);
            }
        }
    }
}
