/*
 * Harmony postfixes on the base and local player damage classes' ReceiveSetDead pass the dying
 * player's agent to the shared all-down group manager, or null when the owner cannot be read.
 */
using HarmonyLib;
using Player;

namespace AldeTor
{
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetDead))]
    internal static class MELDARIAAllDownEvent_DamPlayerDamageBaseReceiveSetDeadPatch
    {
        private static void Postfix(Dam_PlayerDamageBase __instance)
        {
            MELDARIAAllDownEventGroupManager.Current.OnPlayerDied(TryGetOwner(__instance));
        }

        /// <summary>
        /// Returns null instead of throwing when the damage object is null or reading Owner throws;
        /// OnPlayerDied ignores a null player, so a failed lookup just drops that death.
        /// </summary>
        internal static PlayerAgent? TryGetOwner(Dam_PlayerDamageBase? damageBase)
        {
            if (damageBase == null)
            {
                return null;
            }

            try
            {
                return damageBase.Owner;
            }
            catch
            {
                return null;
            }
        }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
    internal static class MELDARIAAllDownEvent_DamPlayerDamageLocalReceiveSetDeadPatch
    {
        private static void Postfix(Dam_PlayerDamageLocal __instance)
        {
            // Reuses the base patch's owner lookup, which accepts this instance through its base
            // type.
            MELDARIAAllDownEventGroupManager.Current.OnPlayerDied(MELDARIAAllDownEvent_DamPlayerDamageBaseReceiveSetDeadPatch.TryGetOwner(__instance));
        }
    }
}
