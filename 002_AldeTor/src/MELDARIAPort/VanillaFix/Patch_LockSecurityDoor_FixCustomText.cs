/*
 * A Harmony postfix that changes the security door lock's no-key interaction text after lock
 * setup.
 */
using HarmonyLib;
using LevelGeneration;
using Localization;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Patch_LockSecurityDoor_FixCustomText
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LG_SecurityDoor_Locks), nameof(LG_SecurityDoor_Locks.Setup), typeof(LG_SecurityDoor))]
    static void Post_LG_SecurityDoor_Locks_Setup(LG_SecurityDoor door, LG_SecurityDoor_Locks __instance)
    {
        // The text comes from the zone's ProgressionPuzzleToEnter, and it is assigned after Setup
        // so it replaces whatever Setup stored.
        LocalizedText customText = door.LinkedToZoneData.ProgressionPuzzleToEnter.CustomText;
        __instance.m_lockedWithNoKeyInteractionText = customText;
    }
}
