using Player;

namespace AldeTor
{
    internal static partial class MELDARIALoadoutCustody
    {
        /// <summary>
        /// Takes the local player's gear out of every slot held in custody, so none of it stays
        /// wielded. Runs only once _local is set; an empty slot is left alone, so repeated calls
        /// clear nothing twice.
        /// </summary>
        private static void ApplyCustody()
        {
            foreach (var slot in GearSlots)
            {
                if (!IsConfiscated(slot) || PlayerBackpackManager.GetLocalItem(slot) == null) continue;
                PlayerBackpackManager.ClearLocalSlot(slot, true, false);
                MELDARIARuntime.Log?.LogMessage($"Loadout custody took {slot}.");
            }
        }

        /// <summary>
        /// Finds the returned slot whose saved gear the item carries, while that slot's gear sync is
        /// still pending.
        /// </summary>
        private static bool TryGetPendingGear(BackpackItem item, out InventorySlot slot, out byte bit)
        {
            for (int i = 0; _ready && _hasLocal && item?.GearIDRange != null && i < GearSlots.Length; i++)
            {
                slot = GearSlots[i];
                bit = (byte)(1 << i);
                if ((_pendingGearSync & bit) != 0 && new Gear.GearIDRange(GetGear(_local, i)).GetChecksum() == item.GearIDRange.GetChecksum()) return true;
            }
            slot = InventorySlot.None;
            bit = 0;
            return false;
        }
    }
}
