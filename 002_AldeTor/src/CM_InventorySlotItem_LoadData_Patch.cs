/*
 * Harmony prefix on CM_InventorySlotItem.LoadData that turns a non-clickable slot clickable when
 * MELDARIARuntime.CanEditLobbyBar approves the slot's parent lobby bar. Slots that are already
 * clickable are left alone, and any exception is sent to the throttled logger so LoadData still
 * runs.
 */
using System;
using CellMenu;
using HarmonyLib;

namespace AldeTor
{
    [HarmonyPatch(typeof(CM_InventorySlotItem), nameof(CM_InventorySlotItem.LoadData))]
    internal static class CM_InventorySlotItem_LoadData_Patch
    {
        private static void Prefix(CM_InventorySlotItem __instance, ref bool clickable)
        {
            if (clickable)
            {
                return;
            }

            try
            {
                if (MELDARIARuntime.CanEditLobbyBar(__instance.m_parentBar))
                {
                    clickable = true;
                }
            }
            catch (Exception ex)
            {
                MELDARIARuntime.LogThrottled($"CM_InventorySlotItem.LoadData patch failed: {ex.Message}");
            }
        }
    }
}
