/*
 * Harmony patches let the local player keep a configured big pickup in the in-level carry slot
 * while wielding other gear, and switch back to it with a key. When the target is reported as
 * carried, the carry slot claims to hold nothing for HasItem_Local, and quick movement is refused
 * while another slot is wielded. While the carry slot is wielded, the CheckInput prefix takes over
 * input handling. The postfix handles switching back. The prefix and postfix share
 * m_itemScrollTimer as a 0.1 second cooldown, so a switch made by one blocks further switching in
 * the other until it expires.
 */
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using Player;
using UnityEngine;

namespace AldeTor
{
    /// <summary>
    /// Definitions starts as an empty list, so an instance built without any definitions still has
    /// a non-null list. MainLevelLayout keeps whatever raw JSON element it is given.
    /// </summary>
    internal sealed class MELDARIABigPickupCarryOnBackConfig
    {
        public List<MELDARIABigPickupCarryOnBackDefinition> Definitions { get; set; } = new();
        public JsonElement MainLevelLayout { get; set; }
    }

    /// <summary>
    /// The key names are strings naming KeyCode members. The Parsed* properties are internal, so
    /// System.Text.Json's default settings skip them. They keep their Alpha8/Keypad8 defaults
    /// unless other code assigns them.
    /// </summary>
    internal sealed class MELDARIABigPickupCarryOnBackDefinition
    {
        public uint ItemId { get; set; }
        public bool Enabled { get; set; } = true;
        public float InteractDuration { get; set; } = -1f;
        public float MoveSpeedMultiplier { get; set; } = 0.7f;
        public string SwitchBackKey { get; set; } = nameof(KeyCode.Alpha8);
        public string AlternateSwitchBackKey { get; set; } = nameof(KeyCode.Keypad8);

        internal KeyCode ParsedSwitchBackKey { get; set; } = KeyCode.Alpha8;
        internal KeyCode ParsedAlternateSwitchBackKey { get; set; } = KeyCode.Keypad8;
    }

    [HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.ItemCanMoveQuick))]
    internal static class MELDARIABigPickupCarryOnBackQuickMovePatch
    {
        [HarmonyPrefix]
        private static bool Pre_ItemCanMoveQuick(ref bool __result)
        {
            // Returning false skips the original method, so the holder reports that the item
            // cannot move quick while the target is carried but another slot is wielded.
            if (MELDARIABigPickupCarryOnBackManager.Current.IsTargetCarried() && PlayerManager.GetLocalPlayerAgent().Inventory.WieldedSlot != InventorySlot.InLevelCarry)
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.HasItem_Local))]
    internal static class MELDARIABigPickupCarryOnBackCarryStatePatch
    {
        [HarmonyPrefix]
        private static bool Pre_HasItem_Local(InventorySlot slot, ref bool __result)
        {
            // Only the InLevelCarry query is overridden, and only while the target is carried. It
            // then reports no item, and every other slot falls through to the original.
            if (slot != InventorySlot.InLevelCarry || !MELDARIABigPickupCarryOnBackManager.Current.IsTargetCarried())
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerInventoryLocal))]
    internal static class MELDARIABigPickupCarryOnBackInventoryPatches
    {
        /// <summary>
        /// The status is changed in a local and assigned back. LastWantedSlot, the sent packet and
        /// DoInventoryWield then all use the same updated status, so the local wield and the
        /// networked state name the same slot.
        /// </summary>
        private static void ForceWieldSlot(PlayerInventoryLocal inventory, InventorySlot slot)
        {
            inventory.Owner.Sync.WantsToWieldSlot(slot, false);
            var syncedInventoryStatus = inventory.Owner.Sync.m_syncedInventoryStatus;
            syncedInventoryStatus.wieldedSlot = slot;
            inventory.Owner.Sync.m_syncedInventoryStatus = syncedInventoryStatus;
            inventory.Owner.Sync.LastWantedSlot = syncedInventoryStatus.wieldedSlot;
            inventory.Owner.Sync.m_inventoryStatusPacket.Send(syncedInventoryStatus);
            inventory.Owner.Sync.DoInventoryWield(syncedInventoryStatus);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerInventoryLocal.Awake))]
        private static void Post_Awake(PlayerInventoryLocal __instance)
        {
            // The Contains check keeps the slot from being added twice if Awake runs again.
            if (MELDARIABigPickupCarryOnBackManager.Current.HasActiveDefinitions() && !__instance.m_allowedScrollSlots.Contains(InventorySlot.InLevelCarry))
            {
                __instance.m_allowedScrollSlots.Add(InventorySlot.InLevelCarry);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerInventoryLocal.CheckInput))]
        private static bool Pre_CheckInput(PlayerInventoryLocal __instance)
        {
            // The replacement handling applies only while the carry slot is wielded and the target
            // is carried. Otherwise the original CheckInput runs.
            if (__instance.WieldedSlot != InventorySlot.InLevelCarry || !MELDARIABigPickupCarryOnBackManager.Current.IsTargetCarried())
            {
                return true;
            }

            // The flashlight toggle is handled here because returning false skips the original
            // input code.
            if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.Flashlight))
            {
                __instance.Owner.Sync.WantsToSetFlashlightEnabled(!__instance.WantsFlashlightEnabled);
            }

            if (__instance.Owner.FPItemHolder.ItemHiddenTrigger)
            {
                return false;
            }

            // The first pressed select action in this order wins, so at most one slot is chosen
            // per call.
            InventorySlot? slot = null;
            if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectStandard))
                slot = InventorySlot.GearStandard;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectSpecial))
                slot = InventorySlot.GearSpecial;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectTool))
                slot = InventorySlot.GearClass;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectResourcePack))
                slot = InventorySlot.ResourcePack;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectConsumable))
                slot = InventorySlot.Consumable;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectMelee))
                slot = InventorySlot.GearMelee;
            else if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.SelectHackingTool))
                slot = InventorySlot.HackingTool;

            if (slot.HasValue && slot.Value != __instance.WieldedSlot)
            {
                // An empty slot ends all input handling for this call, including scrolling and
                // reload.
                if (!PlayerBackpackManager.TryGetItem(SNetwork.SNet.LocalPlayer, slot.Value, out var backpackItem) || backpackItem == null)
                {
                    return false;
                }

                var equippable = backpackItem.Instance.TryCast<ItemEquippable>();
                if (equippable != null && equippable.CanWield)
                {
                    ForceWieldSlot(__instance, slot.Value);
                    // For example, at Clock.Time 12.0 the timer becomes 12.1. Scrolling and the
                    // switch-back key are then ignored until time passes 12.1.
                    __instance.m_itemScrollTimer = Clock.Time + 0.1f;
                }
            }

            if (FocusStateManager.CurrentState != eFocusState.PlayerSuitZoom
                && !__instance.CheckWieldingKeys()
                && __instance.m_wieldedItem != null)
            {
                var scrollValue = InputMapper.GetAxisKeyMouse(InputAction.CycleWeapons);
                var nextWeaponButton = InputMapper.GetButtonDownKeyMouseGamepad(InputAction.NextWeapon);
                // The next-weapon button bypasses the scroll checks and the cooldown.
                if ((__instance.AllowScrollInput && __instance.m_wieldedItem.WeaponSwitchAllowed && Mathf.Abs(scrollValue) > 0f && Clock.Time > __instance.m_itemScrollTimer) || nextWeaponButton)
                {
                    // Positive scroll steps with direction -1. Zero or negative scroll, including
                    // a next-weapon press with no scroll, steps with +1.
                    int nextSlot = scrollValue > 0f
                        ? __instance.GetNextSlot(__instance.WieldedSlot, -1)
                        : __instance.GetNextSlot(__instance.WieldedSlot, 1);

                    // A result of -1 means no slot to move to.
                    if (nextSlot > -1)
                    {
                        ForceWieldSlot(__instance, (InventorySlot)nextSlot);
                        __instance.m_itemScrollTimer = Clock.Time + 0.1f;
                    }
                }
            }

            // A busy item skips the reload check.
            if (__instance.m_FPItemHolder.ItemIsBusy)
            {
                return false;
            }

            if (InputMapper.GetButtonDownKeyMouseGamepad(InputAction.Reload) && __instance.CanReloadCurrent())
            {
                __instance.TriggerReload();
            }

            // The original CheckInput never runs while this replacement is in effect.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(PlayerInventoryLocal.CheckInput))]
        private static void Post_CheckInput(PlayerInventoryLocal __instance)
        {
            // Switching back needs the item visible, no suit zoom, a slot other than the carry
            // slot, a carried target with a definition, that definition's switch-back key pressed,
            // and an expired cooldown.
            if (__instance.Owner.FPItemHolder.ItemHiddenTrigger
                || FocusStateManager.CurrentState == eFocusState.PlayerSuitZoom
                || __instance.WieldedSlot == InventorySlot.InLevelCarry
                || !MELDARIABigPickupCarryOnBackManager.Current.IsTargetCarried(out _, out var definition)
                || !MELDARIABigPickupCarryOnBackManager.Current.IsSwitchBackKeyPressed(definition)
                || Clock.Time <= __instance.m_itemScrollTimer)
            {
                return;
            }

            // The cooldown restarts after the switch back, as with the other forced switches.
            ForceWieldSlot(__instance, InventorySlot.InLevelCarry);
            __instance.m_itemScrollTimer = Clock.Time + 0.1f;
        }
    }
}
