/*
 * Keeps, on the server, a map from creator player ID to that player's Skyla ZDOs and answers
 * clients asking for their share. Initialize fills the map once by scanning every ZDO with the
 * Skyla prefab name. The RegisterSkyla and UnregisterSkyla RPCs keep it current, and RequestInfo
 * replies with an area limit and the ward list. Limits come from an override file keyed by Steam
 * ID, reread on each request, falling back to the configured total. Each ward is filed under the
 * creator stored in its ZDO, not under whoever sent the RPC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using BepInEx;

namespace CalvoTo
{
    public class ServerManager {
        // ServerManager is responsible for tracking all the Skyla instances in the world and 
        // sharing that data with clients. Only the server runs this code.

        private static bool s_initialized = false;
        /// <summary>
        /// Because this is a HashSet of ZDO objects, registering the same ZDO twice is harmless.
        /// </summary>
        private static Dictionary<long, HashSet<ZDO>> s_playerSkylaMap = new Dictionary<long, HashSet<ZDO>>();
        /// <summary>
        /// Replaced as a whole only when the override file loads; a failed load leaves it
        /// unchanged.
        /// </summary>
        private static Dictionary<string, float> s_playerMaxTotalArea = new Dictionary<string, float>();
        private static string s_vipPlayerFileName = "skyla_area_overrides.txt";

        public static void Initialize () {
            List<ZDO> foundWardZDOs = new List<ZDO>();
            if(ZNet.instance.IsServer() && !s_initialized) {
                int wardIndex = 0;
                // The iterative call appends matches and advances wardIndex, and it returns false
                // until the scan is complete. The empty loop body just repeats the call until
                // then.
                do {
                } while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Skyla.s_prefabName, foundWardZDOs, ref wardIndex));

                foreach(var wardZDO in foundWardZDOs) {
                    // A ward with no creator key is filed under ID 0.
                    long playerID = wardZDO.GetLong(Skyla.c_zdoPieceCreator, 0L);
                    // A NaN radius is reset to 0 so that area sums built from it stay finite.
                    if(float.IsNaN(wardZDO.GetFloat(Skyla.c_zdoSkylaRadius, 0.0f))) {
                        Debug.Log($"Skyla ServerManager :: Fixing NaN Skyla at {wardZDO.GetPosition()}");
                        wardZDO.Set(Skyla.c_zdoSkylaRadius,0.0f);
                    }
                    RegisterSkyla(playerID, wardZDO);
                }
                Debug.Log($"SkylaManager::Initialize - found {foundWardZDOs.Count} {Skyla.s_prefabName} ZDOs");
                LoadSpecialPlayerList();
                s_initialized = true;
            }
        }

        public static void LoadSpecialPlayerList() {
            Debug.Log("SkylaManager :: Loading Player Override List");
            string wardOverrideFile = Path.Combine(Paths.ConfigPath,s_vipPlayerFileName);
            var tempPlayerMaxTotalArea = new Dictionary<string, float>();
            // With no file the old overrides stay in place, since the temporary map is never
            // assigned.
            if(!File.Exists(wardOverrideFile)) {
                return;
            } 
            try {
                string[] overrideLines = File.ReadAllLines(wardOverrideFile);
                foreach(string line in overrideLines) {
                    // Lines starting with // are skipped. Other lines must split on spaces into
                    // exactly two tokens: an ID and an area parsed with the invariant culture. So
                    // '12345 1500' gives 1500, and '12345 -3' gives 0. A bad number or a repeated
                    // ID makes Parse or Add throw, so that line is skipped and the first entry for
                    // an ID wins.
                    if (!line.StartsWith("//")) {
                        string[] parts = line.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2) {
                            try {
                                string steamID = parts[0];
                                float area = float.Parse(parts[1], CultureInfo.InvariantCulture);
                                tempPlayerMaxTotalArea.Add(steamID, Math.Max(0,area));
                            } catch {
                                // Eh, garbage in, garbage out.
                            }
                        }
                    }
                }
            } catch {
                // Any failure while reading keeps the previous overrides.
                return;
            }
            s_playerMaxTotalArea = tempPlayerMaxTotalArea;
        }

        public static void RegisterRPC() {
            ZRoutedRpc.instance.Register<ZDOID>("RegisterSkyla", RPC_RegisterSkyla);
            ZRoutedRpc.instance.Register<ZDOID>("UnregisterSkyla", RPC_UnregisterSkyla);
            ZRoutedRpc.instance.Register<long>("RequestInfo", RPC_RequestInfo);
        }

        private static float GetMaxAreaForPlayer(string steamID) {
            if (s_playerMaxTotalArea.ContainsKey(steamID)) {
                return s_playerMaxTotalArea[steamID];
            }
            return SkylaConfig.TotalAreaLimit();
        }

        private static string GetSteamIDForPeer(long sender) {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string steamID = "<unknown>";
            if(peer != null) {
                steamID = peer.m_socket.GetHostName();
                Debug.Log($"SkylaManager :: Finding SteamID for player {peer.m_playerName} :: got {steamID}");
            }
            // Doesn't appear to be documented anywhere, but that's how it is:
            // hostname == Steam_<SteamID>
            if(!steamID.StartsWith("Steam_")) {
                return steamID;
            }
            // 'Steam_123' becomes '123'. Other host names, and '<unknown>' when the peer is
            // missing, come back unchanged and only match an override with exactly that text.
            return steamID.Substring(6);
        }

        // Provide Skyla info for the peer
        private static void RPC_RequestInfo(long sender, long playerID) {
            // Initialize does nothing once it has run or when not on the server. Reloading the
            // list on each request makes file edits apply to later requests.
            Initialize();
            LoadSpecialPlayerList();
            // The area limit follows the sender's Steam ID, while the ward list follows the
            // requested player ID.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ReceiveServerSkylaData", GetMaxAreaForPlayer(GetSteamIDForPeer(sender)), EncodeWards(playerID));

            // Make sure the peer has our ZDO data
            if(s_playerSkylaMap.ContainsKey(playerID)) { 
                foreach(var wardZDOobj in s_playerSkylaMap[playerID]) {
                    // Each ward ZDO is force-sent so the client can read its radius. The client
                    // counts any ZDO it does not hold as zero area.
                    ZDOMan.instance.ForceSendZDO(sender, wardZDOobj.m_uid);
                }
            }
        }

        private static ZPackage EncodeWards(long playerID) {
            // Encodes a list of <ZDOID> for a given player ID
            var zp = new ZPackage();
            if (s_playerSkylaMap.ContainsKey(playerID)) {
                Debug.Log($"SkylaManager :: Encoding data of {s_playerSkylaMap[playerID].Count} {Skyla.s_prefabName} for playerID {playerID}");
                // Writes the count and then each ZDOID, the layout LocalManager.Decode reads back.
                // An unknown player gets a count of 0.
                zp.Write(s_playerSkylaMap[playerID].Count);
                foreach(ZDO wardZDO in s_playerSkylaMap[playerID]) {
                    zp.Write(wardZDO.m_uid);
                }
            } else {
                zp.Write(0);
            }
            return zp;
        }

        private static float GetUsedArea(long playerID) {
            float usedArea = 0.0f;
            if(s_playerSkylaMap.ContainsKey(playerID)) {
                foreach(var wardZDO in s_playerSkylaMap[playerID]) {
                    float wardRadius = wardZDO.GetFloat(Skyla.c_zdoSkylaRadius, 0.0f);
                    usedArea += (float)Math.PI * wardRadius * wardRadius;
                }
            }
            return usedArea;
        }
        private static float GetRemainingAreaBudget(long playerID) {
            return SkylaConfig.TotalAreaLimit() - GetUsedArea(playerID);
        }

        private static void RegisterSkyla(long playerID, ZDO ward) {
            if (!s_playerSkylaMap.ContainsKey(playerID)) {
                s_playerSkylaMap.Add(playerID, new HashSet<ZDO>());
            }
            s_playerSkylaMap[playerID].Add(ward);
        }
        private static void RPC_RegisterSkyla(long sender, ZDOID ward) {
            var wardZDO = ZDOMan.instance.GetZDO(ward);
            // A ZDOID with no known ZDO is ignored.
            if(wardZDO != null) {
                RegisterSkyla(wardZDO.GetLong(Skyla.c_zdoPieceCreator, 0L), wardZDO);
            }
        }

        private static void UnregisterSkyla(long playerID, ZDO ward) {
            // An unknown player makes this a no-op, and an emptied set stays in the map.
            if (s_playerSkylaMap.ContainsKey(playerID)) {
                s_playerSkylaMap[playerID].Remove(ward);
            }
        }
        private static void RPC_UnregisterSkyla(long sender, ZDOID ward) {
            var wardZDO = ZDOMan.instance.GetZDO(ward);
            if(wardZDO != null) {
                UnregisterSkyla(wardZDO.GetLong(Skyla.c_zdoPieceCreator, 0L), wardZDO);
            }
        }
    }
}
