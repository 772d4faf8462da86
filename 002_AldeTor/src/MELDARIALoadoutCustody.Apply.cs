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
    }
}
