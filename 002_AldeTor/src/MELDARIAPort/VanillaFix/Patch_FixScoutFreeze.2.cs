using Enemies;
using HarmonyLib;

namespace AldeTor.MELDARIAPort.VanillaFix;

[HarmonyPatch]
internal class Patch_FixScoutFreeze
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ES_ScoutScream), nameof(ES_ScoutScream.CommonUpdate))]
    static bool Prefix_Debug(ES_ScoutScream __instance)
    {
        // Returning false skips the original CommonUpdate whenever the scout has no target.
        if (__instance.m_ai.Target is null)
        {
            return false;
        }

        return true;
    }
}
