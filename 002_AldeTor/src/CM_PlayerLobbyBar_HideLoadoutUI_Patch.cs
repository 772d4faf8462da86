/*
 * Prefix on CM_PlayerLobbyBar.HideLoadoutUI that forces the hide argument to false whenever
 * MELDARIARuntime.ShouldAllowNativeEscLoadout returns true, so the loadout UI stays shown.
 */
using CellMenu;
using HarmonyLib;

namespace AldeTor
{
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.HideLoadoutUI))]
    internal static class CM_PlayerLobbyBar_HideLoadoutUI_Patch
    {
        private static void Prefix(ref bool hide)
        {
            if (MELDARIARuntime.ShouldAllowNativeEscLoadout())
            {
                hide = false;
            }
        }
    }
}
