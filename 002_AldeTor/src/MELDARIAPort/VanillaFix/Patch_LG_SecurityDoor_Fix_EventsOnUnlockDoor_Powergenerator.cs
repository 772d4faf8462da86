using GameData;
using HarmonyLib;
using LevelGeneration;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal partial class Patch_LG_SecurityDoor_Fix_EventsOnUnlockDoor_Powergenerator
{
    // Locker의 Complex Resource (chained Puzzle) 를 1개 이상 요구하고,
    // chained Puzzle 에 Powergenerator가 LinkedtoMachine으로 등록된 상태에서

    // Powergenerator가 LinkedtoMachine에 등록되지 않았을 시

    // [1] chained Puzzle 완료를 제대로 인식하지 못하고,
    // [2] chained Puzzle 완료 즉시 Locker 가 열린다는 문제가 있었다.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(LG_SecurityDoor), nameof(LG_SecurityDoor.OnSyncDoorStatusChange))]
    static void Pre_OnSyncDoorStatusChange(LG_SecurityDoor __instance, pDoorState state, bool isRecall)
    {
        // Being a prefix, this reads m_lastState before the original handler runs. It fires
        // EventsOnUnlockDoor when the door leaves the alarm chained-puzzle state.
        switch (state.status)
        {
            case eDoorStatus.Closed_LockedWithPowerGenerator:
            case eDoorStatus.Closed_LockedWithChainedPuzzle:
            case eDoorStatus.Unlocked:
                // Recalled states are excluded so a replayed door state doesn't fire the events
                // again.
                if (__instance.m_lastState.status is eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm &&
                    !isRecall)
                {
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                        __instance.LinkedToZoneData.EventsOnUnlockDoor,
                        eWardenObjectiveEventTrigger.None, true);
                }
                break;
        }
    }
}
