/*
 * Harmony patches that put game interactions behind Skyla permission checks and weaken damage,
 * wear and fuel burn near Skyla pieces. Most prefixes return the result of Skyla.CheckAccess,
 * CanUseWagon, CanUseShip or IsPermitted. When a prefix returns false, the game's original method
 * is skipped, so a denied check means the action never happens. Damage from a player goes through
 * a permission check. Damage with no player attacker is scaled down by the Skyla power found at
 * the target. The spawn and respawn postfixes ask the server, through LocalManager, for the local
 * player's Skyla data.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using System.Linq;

namespace CalvoTo {
    class BeehivePatch {
        [HarmonyPatch(typeof(Beehive), "Interact")]
        public static class Beehive_Interact_Patch {
            public static bool Prefix(Beehive __instance, Humanoid character, bool repeat, bool alt) {
                // Returning false from a Harmony prefix skips the original Interact, so a null
                // instance or a failed check means the interaction does nothing.
                if (__instance == null) return false;
                return Skyla.CheckAccess(character, __instance.transform.position, Skyla.ActionType.ACTION_USE_BEEHIVE);
            }
        }
    }

    class PlayerPatch {
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch {
            /// <summary>
            /// Runs after the game's spawn handling. The comparison with Player.m_localPlayer
            /// limits the request to the local player's own object.
            /// </summary>
            public static void Postfix (Player __instance) {
                if(__instance == null) {
                    return;
                }
                if(__instance == Player.m_localPlayer) {
                    LocalManager.RequestInfo(Player.m_localPlayer.GetPlayerID());
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnRespawn")]
        public static class Player_OnRespawn_Patch {
            /// <summary>
            /// Repeats the spawn request so the cached Skyla list and area limit are refreshed
            /// after each respawn.
            /// </summary>
            public static void Postfix (Player __instance) {
                if(__instance == null) {
                    return;
                }
                if(__instance == Player.m_localPlayer) {
                    LocalManager.RequestInfo(Player.m_localPlayer.GetPlayerID());
                }
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        public static class Player_PlacePiece_Patch {
            public static bool Prefix(Player __instance, Piece piece) {
                if (__instance == null) return false;
                // Picks the action type in priority order: a TerrainOp or TerrainModifier means
                // terrain modification, otherwise a Plant means planting, otherwise plain
                // building. A piece with both a TerrainOp and a Plant counts as terrain
                // modification.
                Skyla.ActionType action = piece.gameObject.GetComponent<TerrainOp>() != null || 
                                          piece.gameObject.GetComponent<TerrainModifier>() != null ? 
                                          Skyla.ActionType.ACTION_TERRAIN_MODIFICATION : 
                                          ((piece.gameObject.GetComponent<Plant>() != null) ? Skyla.ActionType.ACTION_PLANT : 
                                          Skyla.ActionType.ACTION_BUILD);
                // Access is checked at the placement ghost's position, where the piece is about to
                // go, rather than at the piece passed in.
                return Skyla.CheckAccess(__instance, __instance.m_placementGhost.transform.position, action);
            }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        public static class Player_CheckCanRemovePiece_Patch {
            public static bool Prefix(Player __instance, Piece piece) {
                if (__instance == null) return false;
                // Removal rules depend on what the piece is, tested in this order: wagons and
                // ships use their own use permissions, and a Skyla piece asks itself for the
                // remove permission. Anything else needs build access at its position.
                if (piece.gameObject.GetComponent<Vagon>() != null) {
                    return Skyla.CanUseWagon(piece.gameObject.GetComponent<Vagon>(), __instance);
                } else if (piece.gameObject.GetComponent<Ship>() != null) {
                    return Skyla.CanUseShip(piece.gameObject.GetComponent<Ship>(), __instance);
                } else if (piece.gameObject.GetComponent<Skyla>() != null) {
                    return piece.gameObject.GetComponent<Skyla>().IsPermitted(__instance, Skyla.ActionType.ACTION_REMOVE_SKYLA);
                }
                return Skyla.CheckAccess(__instance, piece.transform.position, Skyla.ActionType.ACTION_BUILD);
            }
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        public static class Player_AutoPickup_Patch {
            public static bool Prefix(Player __instance, float dt) {
                if (__instance == null) return false;
                // Checked at the player's own position every time auto pickup runs, so no item is
                // auto-picked where access is denied.
                return Skyla.CheckAccess(__instance, __instance.transform.position, Skyla.ActionType.ACTION_AUTO_PICKUP);
            }
        }
    }

    class TerrainHandling {
        [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
        public static class Attack_SpawnOnHitTerrain_Patch {
            public static bool Prefix(Attack __instance, Vector3 hitPoint, GameObject prefab) {
                if (__instance == null) return false;
                // Terrain changes from an attack are checked for the attacking character at the
                // hit point, not at where the attacker stands.
                return Skyla.CheckAccess(__instance.m_character, hitPoint, Skyla.ActionType.ACTION_TERRAIN_MODIFICATION);
            }
        }
    }

    class ShipControlsPatch {
        static private bool IsCreator(Ship v, Player p) {
            // Compares the creator ID stored on the ship's Piece with the player's ID.
            return v.gameObject.GetComponent<Piece>().GetCreator() == p.GetPlayerID();
        }

        [HarmonyPatch(typeof(ShipControlls), "Interact")]
        public static class ShipControlls_Interact_Patch {
            // Explicitly permit the ship creator.
            public static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt) {
                if (__instance == null) return false;
                // The || short-circuits, so CanUseShip is consulted only when the character is not
                // the creator.
                return IsCreator(__instance.m_ship, character as Player) || Skyla.CanUseShip(__instance.m_ship, character);
            }
        }
    }

    class VagonPatch {
        static private bool IsCreator(Vagon v, Player p) {
            return v.gameObject.GetComponent<Piece>().GetCreator() == p.GetPlayerID();
        }

        [HarmonyPatch(typeof(Vagon), "Interact")]
        public static class Vagon_Interact_Patch {
            // Explicitly permit the vagon creator.
            public static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt) {
                if (__instance == null) return false;
                // Same creator-first rule as ships. CanUseWagon runs only for non-creators.
                return IsCreator(__instance, character as Player) || Skyla.CanUseWagon(__instance, character);
            }
        }
    }

    class FireplacePatch {
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        public static class Fireplace_UpdateFireplace_Patch {
            public static bool Prefix(Fireplace __instance, ref float __state) {
                // Harmony passes __state from prefix to postfix, so this stores the fuel before
                // the original update. Only the owner records it, matching the owner-only write in
                // the postfix.
                if(__instance.m_nview.IsOwner()) { // If we're server or current SC:
                    __state = __instance.m_nview.GetZDO().GetFloat("fuel",0.0f);
                }
                return true;
            }

            public static void Postfix(Fireplace __instance, float __state) {
                // Post-process per-frame fuel reduction
                if(__instance.m_nview.IsOwner()) { // If we're server or current SC:
                    // Calculate what fuel _should_ remain given our found power level
                    var realFuel = __instance.m_nview.GetZDO().GetFloat("fuel",0.0f);
                    var skylaPower = Skyla.FindMaxSkylaPower(__instance.transform.position);
                    var deltaFuel = __state - realFuel;
                    // Only the fuel burned in this update is scaled by the power. With 5 before, 4
                    // after and power 0.5, delta is 1 and the new fuel is 4.5. Power 0 leaves 4,
                    // and power above 0.99 refills to m_maxFuel. The result never exceeds
                    // m_maxFuel.
                    float newFuel = skylaPower > 0.99f ? __instance.m_maxFuel : Math.Min(__instance.m_maxFuel, realFuel + deltaFuel * skylaPower);
                    
                    // Force-update the serverside fuel to whatever it _should_ be.
                    __instance.m_nview.GetZDO().Set("fuel", newFuel);
                }
            }
        }
    }

    class FermenterPatch {
        [HarmonyPatch(typeof(Fermenter), "Interact")]
        public static class Fermenter_Interact_Patch {
            public static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt) {
                if (__instance == null) return false;
                return Skyla.CheckAccess(user, __instance.transform.position, Skyla.ActionType.ACTION_USE_FERMENTER);
            }
        }
    }

    class DoorPatch {
        [HarmonyPatch(typeof(Door), "Interact")]
        public static class Door_Interact_Patch {
            public static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt) {
                if (__instance == null) return false;
                return Skyla.CheckAccess(character, __instance.transform.position, Skyla.ActionType.ACTION_USE_DOOR);
            }
        }
    }

    class ContainerPatch {
        [HarmonyPatch(typeof(Container), "Interact")]
        public static class Container_Interact_Patch {
            public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt) {
                if (__instance == null) return false;
                if(!character.IsPlayer()) {
                    return false;
                }
                Player p = character.GetComponent<Player>();

                Vagon parentVagon = __instance.gameObject.GetComponentInParent<Vagon>();
                if(parentVagon != null) {
                    return Skyla.CanUseWagon(parentVagon, character);
                }

                Ship parentShip = __instance.gameObject.GetComponentInParent<Ship>();
                if(parentShip != null) {
                    return Skyla.CanUseShip(parentShip, character);
                }

                if(__instance.gameObject.GetComponent<TombStone>() != null) {
                    return true; // Permit tombstone access regardless
                }

                return Skyla.CheckAccess(p, __instance.transform.position, Skyla.ActionType.ACTION_USE_CONTAINER);
            }
        }
    }

    class DestructiblePatch {
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Destructible_Damage_Patch {
            public static bool Prefix(Destructible __instance, long sender, ref HitData hit) {
                if (__instance == null || hit == null) return false;
                // Random flying birds skip all checks and take the hit unchanged.
                if (__instance.GetComponent<RandomFlyingBird>() != null) return true;
                if (hit.GetAttacker() == null || ! hit.GetAttacker().IsPlayer()) {
                    // Mobs and environment damage reduced.
                    var shieldfactor = 1.0f - Skyla.FindMaxSkylaPower(__instance.transform.position);
                    // Power 0.25 gives a factor of 0.75, so the hit is scaled to three quarters.
                    // Power 1 gives 0, and returning false drops the hit entirely.
                    if (shieldfactor > 0.0f) {
                        hit.ApplyModifier(shieldfactor);
                        return true;
                    } 
                    return false;
                }
                // A hit from a player needs damage permission at the object's position.
                return Skyla.CheckAccess(hit.GetAttacker(), __instance.transform.position, Skyla.ActionType.ACTION_DAMAGE);
            }
        }
    }

    class PickablePatch {
        [HarmonyPatch(typeof(Pickable), "Interact")]
        public static class Pickable_Interact_Patch {
            public static bool Prefix(Pickable __instance, Humanoid character, bool repeat, bool alt) {
                if (__instance == null) return false;
                // Modify the harvest count according to the serverside data
                __instance.m_amount = __instance.m_nview.GetZDO().GetInt(Skyla.c_zdoHarvestOverride,__instance.m_amount);
                // Only pickables flagged as protected in their ZDO need access. Unflagged ones
                // stay free to harvest.
                if(__instance.m_nview.GetZDO().GetBool(Skyla.c_zdoProtectedPickable, false)) {
                    return Skyla.CheckAccess(character, __instance.transform.position, Skyla.ActionType.ACTION_PICKABLE);
                } else {
                    return true; // Just let the harvest proceed
                }
            }
        }
    }

    [HarmonyPatch(typeof(PickableItem), "Interact")]
    public static class PickableItem_Interact_Patch {
        public static bool Prefix(PickableItem __instance, Humanoid character, bool repeat, bool alt) {
            if (__instance == null) return false;
            // Uses the same protection flag as Pickable, but there is no harvest amount override
            // here.
            if(__instance.m_nview.GetZDO().GetBool(Skyla.c_zdoProtectedPickable, false)) {
                return Skyla.CheckAccess(character, __instance.transform.position, Skyla.ActionType.ACTION_PICKABLE);
            }
            return true; // Just let the harvest proceed
        }
    }

    class WNTPatch {
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        public static class WNT_Damage_Patch {
            public static bool Prefix(WearNTear __instance, long sender, ref HitData hit) {
                if (__instance == null || hit == null) return false;
                // The ! uses Unity's implicit bool conversion, so a destroyed attacker counts as
                // absent, just like a null one.
                if (! hit.GetAttacker() || ! hit.GetAttacker().IsPlayer()) {
                    // Mobs and environment damage reduced.
                    var skyla = __instance.gameObject.GetComponent<Skyla>();
                    float mypower = 0.0f;
                    // A piece carrying its own Skyla uses that Skyla's power instead of searching
                    // by position.
                    if (skyla != null) {
                        mypower = skyla.GetSkylaPower();
                    } else {
                        mypower = Skyla.FindMaxSkylaPower(__instance.transform.position);
                    }
                    float wnt_shieldfactor = (1.0f - mypower);

                    // The 0.001 threshold treats power within a thousandth of 1 as full
                    // protection. Power 0.9995 leaves 0.0005, which blocks the hit instead of
                    // scaling it.
                    if (wnt_shieldfactor > 0.001f) {
                        hit.ApplyModifier(wnt_shieldfactor);
                        return true;
                    }
                    return false;
                }
                // Player damage to wagons and ships follows their use permissions rather than the
                // area damage permission.
                if (__instance.GetComponent<Vagon>() != null) {
                    return Skyla.CanUseWagon(__instance.GetComponent<Vagon>(), hit.GetAttacker());
                }
                if (__instance.GetComponent<Ship>() != null) {
                    return Skyla.CanUseShip(__instance.GetComponent<Ship>(), hit.GetAttacker());
                }
                return Skyla.CheckAccess(hit.GetAttacker(), __instance.transform.position, Skyla.ActionType.ACTION_DAMAGE);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        public static class WNT_UpdateWear_Patch {
            public static bool Prefix(WearNTear __instance) {
                // Where the position counts as weather protected, the rain timer is set to the
                // current time before UpdateWear runs. The original always runs afterwards.
                if (Skyla.CheckWeatherProtection(__instance.transform.position))
                    __instance.m_rainTimer = Time.time;
                return true;
            }
        }
    }
}
