using HarmonyLib;
using LevelGeneration;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Patch_LockSecurityDoor_FixCustomText
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LG_SecurityDoor_Locks), nameof(LG_SecurityDoor_Locks.Setup), typeof(LG_SecurityDoor))]
    static void Post_LG_SecurityDoor_Locks_Setup(LG_SecurityDoor door, LG_SecurityDoor_Locks __instance)
    {
        var puzzle = door.LinkedToZoneData.ProgressionPuzzleToEnter;
        var customTxt = puzzle.CustomText;

        // As a postfix this overwrites the no-key interaction text that Setup assigned, using the
        // zone puzzle's CustomText.
        __instance.m_lockedWithNoKeyInteractionText = customTxt;
    }
}
