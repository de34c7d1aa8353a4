/*
 * Keeps the client's copy of the local player's Skyla ZDOIDs and the area limit the server allows,
 * and uses them to cap how large a Skyla may grow. RequestInfo asks the server, which replies
 * through ReceiveServerSkylaData, so RegisterRPC must run before that reply arrives. Each reply
 * replaces the whole set. AddSkyla and RemoveSkyla change the local set at once and also tell the
 * server. Used area is recomputed on every call from the radius stored in each ZDO.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using System.Reflection.Emit;

namespace CalvoTo {
    public class LocalManager {
        private static ISet<ZDOID> s_localPlayerSkylaSet = new HashSet<ZDOID>();
        // cached info; the only time this will change is if an admin adjusts it.
        private static float s_localPlayerSkylaAreaLimit = 0.0f;
        private static bool s_hasReceivedInfo = false;
        public static void RegisterRPC() {
            ZRoutedRpc.instance.Register<float, ZPackage>("ReceiveServerSkylaData", RPC_ReceiveServerSkylaData);
        }

        private static void OutputLocalState() {
            Debug.Log("==================================");
            Debug.Log($"Dumping out local Skyla info:");
            float usedArea = 0.0f;
            foreach (var wardZDOID in s_localPlayerSkylaSet) {
                float wardRadius = ZDOMan.instance.GetZDO(wardZDOID)?.GetFloat(Skyla.c_zdoSkylaRadius, 0.0f) ?? 0.0f;
                Debug.Log($"ZDOID {wardZDOID}, Radius: {wardRadius}");
                usedArea += (float)Math.PI * wardRadius * wardRadius;
            }
            Debug.Log($"Total area used: {usedArea}");
            Debug.Log($"==================================");
        }


        /// <summary>
        /// Reads the layout written by the server's EncodeWards: an int count followed by that many
        /// ZDOIDs. Duplicate IDs collapse in the set.
        /// </summary>
        private static ISet<ZDOID> Decode(ZPackage zp) {
            var decoded = new HashSet<ZDOID>();
            int wardCount = zp.ReadInt();
            for(int i=0;i<wardCount;i++) {
                ZDOID id = zp.ReadZDOID();
                decoded.Add(id);
            }
            return decoded;
        }

        private static float GetLocalPlayerAreaLimit() {
            return s_localPlayerSkylaAreaLimit;
        }

        private static void RPC_ReceiveServerSkylaData(long sender, float maxWardedArea, ZPackage zp) {
            // NaN encodes no admin-set max area, so the cached limit is kept.
            if (!float.IsNaN(maxWardedArea)) {
                s_localPlayerSkylaAreaLimit = maxWardedArea;
            }
            s_localPlayerSkylaSet = Decode(zp);
            s_hasReceivedInfo = true;
        }

        /// <summary>
        /// Sums pi*r*r over the player's wards; two wards of radius 10 use about 628.3. A ward
        /// missing the radius key, or whose ZDO this client doesn't hold yet, counts as zero.
        /// </summary>
        private static float GetUsedArea() {
            float usedArea = 0.0f;
            foreach(var wardZDOID in s_localPlayerSkylaSet) {
                float wardRadius = ZDOMan.instance.GetZDO(wardZDOID)?.GetFloat(Skyla.c_zdoSkylaRadius, 0.0f) ?? 0.0f;
                usedArea += (float)Math.PI * wardRadius * wardRadius;
            }
            return usedArea;
        }

        public static float GetRemainingArea() {
            // Clamped at zero, so a player over the limit (for example a limit of 500 with 628.3
            // used) gets 0 rather than a negative budget.
            return Math.Max(GetLocalPlayerAreaLimit() - GetUsedArea(),0.0f);
        }

        private static float DistanceToNearestBlockingSkyla(Skyla myWard) {
            var shortestDistance = 9999.0f;
            // Only Skyla owned by someone else count. The distance is to the edge of their radius,
            // so a ward 30 away with radius 10 gives 20, and an overlap clamps to 0. With no such
            // ward the result stays 9999.
            foreach(var ward in Skyla.s_localSkylaList) {
                if (ward.GetOwner() != myWard.GetOwner()) {
                    float distance = Vector3.Distance(ward.transform.position, myWard.transform.position) - ward.GetRadius();
                    shortestDistance = Math.Min(shortestDistance, distance);
                }
            }
            return Math.Max(shortestDistance, 0.0f);
        }

        private static float DistanceToNearestNoBuildZone(Skyla myWard) {
            var shortestDistance = 9999.0f;
            foreach(var location in Location.m_allLocations) {
                // Same edge distance as for other Skyla, measured to the exterior radius of
                // locations flagged as no-build.
                if(location.m_noBuild) {
                    float distance = Vector3.Distance(location.transform.position, myWard.transform.position) - location.m_exteriorRadius;
                    shortestDistance = Math.Min(shortestDistance, distance);
                }
            }
            return Math.Max(shortestDistance, 0.0f);
        }

        public static float GetMaxRadiusForSkyla (Skyla mySkyla) {
            float availableArea = GetRemainingArea();
            float myRadius = mySkyla.GetRadius();
            availableArea += (float)Math.PI * myRadius * myRadius;
            // The area of the current radius is added back to the budget before converting it to a
            // radius. With a limit of 1000 and this ward alone at radius 10, about 685.8 remains,
            // plus 314.2 gives 1000, and sqrt(1000/pi) is about 17.8. The smallest of that, the
            // configured maximum and both distances wins.
            return Math.Min(DistanceToNearestBlockingSkyla(mySkyla), Math.Min(SkylaConfig.MaxSkylaRadius(), Math.Min(DistanceToNearestNoBuildZone(mySkyla), (float)Math.Sqrt(availableArea / Math.PI))));
        }

        private static void Local_RegisterSkyla(ZDO skylaZDO) {
            // Only Skyla whose stored creator matches the local player are tracked. With no local
            // player the call does nothing.
            if (Player.m_localPlayer != null && skylaZDO.GetLong(Skyla.c_zdoPieceCreator, 0L) == Player.m_localPlayer.GetPlayerID()) {
                s_localPlayerSkylaSet.Add(skylaZDO.m_uid);
            }
        }

        private static void Local_UnregisterSkyla(ZDO skylaZDO) {
            if (Player.m_localPlayer != null && skylaZDO.GetLong(Skyla.c_zdoPieceCreator,0L) == Player.m_localPlayer.GetPlayerID()) {
                s_localPlayerSkylaSet.Remove(skylaZDO.m_uid);
            }
        }

        public static void RemoveSkyla(ZDO skylaZDO) {
            Local_UnregisterSkyla(skylaZDO);
            ZRoutedRpc.instance.InvokeRoutedRPC("UnregisterSkyla", skylaZDO.m_uid);
        }

        public static void AddSkyla(ZDO skylaZDO) {
            Local_RegisterSkyla(skylaZDO);
            ZRoutedRpc.instance.InvokeRoutedRPC("RegisterSkyla", skylaZDO.m_uid);
        }

        // Request info from the server
        public static void RequestInfo(long playerID) {
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestInfo", playerID);
        }
    }
}
