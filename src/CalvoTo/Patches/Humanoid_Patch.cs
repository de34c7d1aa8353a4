/*
 * Intercepts item pickup: items whose ZDO carries the protected-drop flag can be picked up only if
 * an access check for factory output passes at the item's position. Returning false from the
 * prefix skips the original pickup, leaving __result as set.
 */
using HarmonyLib;
using UnityEngine;

namespace CalvoTo.Patches
{
    internal class Humanoid_Patch
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        public static class Humanoid_Pickup_Patch
        {
            public static bool Prefix(Humanoid __instance, GameObject go, bool autoequip, bool autoPickupDelay, ref bool __result) {
                if (__instance == null) {
                    // A null picker skips the original and leaves __result at its incoming value.
                    return false;
                }

                if (go == null) {
                    return true;
                }

                var netView = go.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid() && netView.GetZDO().GetBool(Skyla.c_zdoProtectedItemDrop, false))
                {
                    __result = Skyla.CheckAccess(__instance, go.transform.position, Skyla.ActionType.ACTION_PICKUP_FACTORY_OUTPUT);
                    // Denied access returns false, skipping the pickup with a false result;
                    // granted access runs the original.
                    return __result;
                } 

                return true;
            }
        }
    }
}
