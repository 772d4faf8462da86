using GTFO.API;
using HarmonyLib;
using LevelGeneration;

namespace AldeTor
{
[HarmonyPatch]
internal static class MELDARIATimedTerminalSequenceGuiPatch
{
    /// <summary>
    /// Runs after every LG_ComputerTerminal.Update call, once per terminal each frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(LG_ComputerTerminal), nameof(LG_ComputerTerminal.Update))]
    private static void Post_LG_ComputerTerminal_Update(LG_ComputerTerminal __instance)
    {
    }
}
}
