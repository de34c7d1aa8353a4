/*
 * Rebinds a building piece's support-cache handler to the heightmap under its current position,
 * before every support update and in place of WearNTear.Start.
 */
using HarmonyLib;
using UnityEngine;

namespace CalvoTo {
    [HarmonyPatch]
    public class WNTFix {
        public static void CheckHeightMap(WearNTear wnt) {
            // Unsubscribing from the old heightmap first keeps a piece from holding handlers on
            // two heightmaps or subscribing twice.
            if (wnt.m_connectedHeightMap != null)
                wnt.m_connectedHeightMap.m_clearConnectedWearNTearCache -= wnt.ClearCachedSupport;
            wnt.m_connectedHeightMap = Heightmap.FindHeightmap(wnt.transform.position);
            if (wnt.m_connectedHeightMap != null)
                wnt.m_connectedHeightMap.m_clearConnectedWearNTearCache += wnt.ClearCachedSupport;
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        public static void Prefix(WearNTear __instance) {
            CheckHeightMap(__instance);
        }

        [HarmonyPatch(typeof(WearNTear), "Start")]
        public class WearNTear_Start_Patch {
            public static bool Prefix(WearNTear __instance) {
                CheckHeightMap(__instance);
                // Returning false skips the original Start entirely.
                return false;
            }
        }
    }
}
