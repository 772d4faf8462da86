/*
 * Harmony patches that feed the game's gear and ammo events into MELDARIALoadoutCustody. Postfixes
 * on WieldFirstLocalGear and RegisterLocalPlayer run CaptureAndConfiscate after the native equip.
 * Prefixes on WantsToWieldSlot, EquipLocalGear and SpawnAndEquipGearAsync veto local actions on
 * slots or items that custody reports as confiscated or not spawnable. Postfixes on backpack item
 * add, item load and ammo setup keep custody up to date, and prefixes on pack use and ammo pickup
 * ask BlockPack whether the resource should be refused. Custody errors in the postfixes are caught
 * and logged, so the native call is unaffected.
 */
using System;
using System.Reflection;
using Gear;
using HarmonyLib;
using Player;

namespace AldeTor
{
    // The vanilla initial loadout is created before these component postfixes exist, so
    // confiscate whatever is wielded after the native equip calls.
    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.WieldFirstLocalGear))]
    internal static class MELDARIALoadoutAfterInitialEquipPatch
    {
        private static void Postfix()
        {
            try
            {
                MELDARIALoadoutCustody.CaptureAndConfiscate();
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"Loadout custody initial equip failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.RegisterLocalPlayer))]
    internal static class MELDARIALoadoutAfterDropinPatch
    {
        /// <summary>
        /// Runs the same capture when the local player is registered, which the log text calls the
        /// drop-in path, so gear equipped there is confiscated as well.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                MELDARIALoadoutCustody.CaptureAndConfiscate();
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogError($"Loadout custody drop-in failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerSync), nameof(PlayerSync.WantsToWieldSlot))]
    internal static class MELDARIALoadoutWieldPatch
    {
        private static bool Prefix(PlayerSync __instance, InventorySlot slot)
        {
            // Returning false skips the native wield. Only the local player's sync is filtered:
            // other players' syncs pass, and with no local agent the comparison is against null,
            // which is false, so the wield proceeds.
            return !(__instance == PlayerManager.GetLocalPlayerAgent()?.Sync && MELDARIALoadoutCustody.IsConfiscated(slot));
        }
    }

    [HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.EquipLocalGear))]
    internal static class MELDARIALoadoutEquipPatch
    {
        /// <summary>
        /// Skips the whole native equip when the requested gear's PlayfabItemId matches any gear
        /// that GearManager lists for a confiscated slot. For example, with GearMelee confiscated,
        /// a request whose ID equals one of the melee entries is refused. A null gearSetup is
        /// passed through untouched.
        /// </summary>
        private static bool Prefix(GearIDRange gearSetup)
        {
            if (gearSetup == null)
            {
                return true;
            }

            // Only these four gear slots can block an equip; a slot outside the list is never
            // checked.
            var slots = new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearMelee, InventorySlot.GearClass };
            foreach (var slot in slots)
            {
                if (!MELDARIALoadoutCustody.IsConfiscated(slot))
                {
                    continue;
                }

                foreach (var confiscated in GearManager.GetAllGearForSlot(slot))
                {
                    if (confiscated.PlayfabItemId == gearSetup.PlayfabItemId)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerBackpack), nameof(PlayerBackpack.SpawnAndEquipGearAsync))]
    internal static class MELDARIALoadoutSpawnPatch
    {
        private static bool Prefix(PlayerBackpack __instance, InventorySlot slot)
        {
            // Blocks the spawn only for a backpack whose owner is local when MaySpawnGear refuses
            // the slot; a null owner makes the IsLocal test false, so the spawn proceeds.
            return !(__instance.Owner?.IsLocal == true && !MELDARIALoadoutCustody.MaySpawnGear(slot));
        }
    }

    [HarmonyPatch(typeof(PlayerBackpack), nameof(PlayerBackpack.AddBackpackItem))]
    internal static class MELDARIALoadoutGearAddedPatch
    {
        private static void Postfix(BackpackItem item)
        {
            try
            {
                MELDARIALoadoutCustody.GearAdded(item);
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"Loadout custody gear added sync failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(BackpackItem), "set_IsLoaded")]
    internal static class MELDARIALoadoutGearLoadedPatch
    {
        private static void Postfix(BackpackItem __instance, bool value)
        {
            // Setter postfix: custody is told only when IsLoaded becomes true, and unloading is
            // ignored.
            if (!value)
            {
                return;
            }

            try
            {
                MELDARIALoadoutCustody.GearLoaded(__instance);
            }
            catch (Exception ex)
            {
                MELDARIARuntime.Log?.LogWarning($"Loadout custody gear loaded sync failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(ResourcePackFirstPerson), nameof(ResourcePackFirstPerson.ApplyPack))]
    internal static class MELDARIALoadoutResourcePackPatch
    {
        /// <summary>
        /// Resolved once by reflection; if the field is not found it stays null, the ?. in Prefix
        /// yields a null receiver, and the local player is used instead.
        /// </summary>
        private static readonly FieldInfo? ReceiverField = AccessTools.Field(typeof(ResourcePackFirstPerson), "m_actionReceiver");

        private static bool Prefix(ResourcePackFirstPerson __instance)
        {
            // With no local ammo restriction the pack applies natively and no reflection lookup
            // happens.
            if (!MELDARIALoadoutCustody.HasLocalAmmoRestriction)
            {
                return true;
            }

            try
            {
                object? receiver = ReceiverField?.GetValue(__instance);
                // The receiver may come back as a managed PlayerAgent or as an Il2Cpp object that
                // needs TryCast; if both yield null, the local agent is judged in its place.
                var receiverAgent = receiver as PlayerAgent ?? (receiver as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)?.TryCast<PlayerAgent>();
                return !MELDARIALoadoutCustody.BlockPack(__instance.m_packType, receiverAgent ?? PlayerManager.GetLocalPlayerAgent());
            }
            catch (Exception ex)
            {
                // Even when the lookup throws, the block decision is still made against the local
                // agent, so the error does not bypass a restriction.
                MELDARIARuntime.Log?.LogWarning($"Loadout pack receiver lookup failed: {ex.Message}");
                return !MELDARIALoadoutCustody.BlockPack(__instance.m_packType, PlayerManager.GetLocalPlayerAgent());
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.SetupAmmoType))]
    internal static class MELDARIALoadoutAmmoSetupPatch
    {
        private static void Postfix(PlayerAmmoStorage __instance, AmmoType type)
        {
            var localAmmoStorage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            // Custody is told only about the local backpack's storage; with no local backpack the
            // comparison is against null and nothing is reported.
            if (ReferenceEquals(__instance, localAmmoStorage))
            {
                MELDARIALoadoutCustody.FinishAmmo(PlayerAmmoStorage.GetSlotFromAmmoType(type));
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.PickupAmmo))]
    internal static class MELDARIALoadoutAmmoPickupPatch
    {
        private static bool Prefix(PlayerAmmoStorage __instance, AmmoType ammoType)
        {
            var localAmmoStorage = PlayerBackpackManager.LocalBackpack?.AmmoStorage;
            if (!ReferenceEquals(__instance, localAmmoStorage))
            {
                return true;
            }

            // Standard and special ammo pickups are judged as weapon ammo packs and class ammo as
            // tool ammo, while every other type is allowed. Returning false drops the pickup for
            // the local storage only.
            return ammoType switch
            {
                AmmoType.Standard or AmmoType.Special => !MELDARIALoadoutCustody.BlockPack(eResourceContainerSpawnType.AmmoWeapon, PlayerManager.GetLocalPlayerAgent()),
                AmmoType.Class => !MELDARIALoadoutCustody.BlockPack(eResourceContainerSpawnType.AmmoTool, PlayerManager.GetLocalPlayerAgent()),
                _ => true
            };
        }
    }
}
