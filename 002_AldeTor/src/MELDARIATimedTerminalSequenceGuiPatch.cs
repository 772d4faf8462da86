/*
 * A Harmony postfix attached to the computer terminal's Update; it receives the terminal as its
 * instance.
 */
using HarmonyLib;
using LevelGeneration;

namespace AldeTor;

[HarmonyPatch]
internal static class MELDARIATimedTerminalSequenceGuiPatch
{
    [HarmonyPatch(typeof(LG_ComputerTerminal), nameof(LG_ComputerTerminal.Update))]
    [HarmonyPostfix]
    private static void Post_LG_ComputerTerminal_Update(LG_ComputerTerminal __instance)
    {
    }
}
