/*
 * Bends many game behaviours by the ward state at a position. Interaction prefixes for item
 * stands, armor stands, portals and signs return Skyla.CheckAccess, so a denied check skips the
 * original. Damage prefixes on rocks and trees scale non-player hits by the strongest ward power
 * there and send player hits through the same access check. Spawner prefixes halt spawning under
 * near-full power. Chime patches change fuel use, cooking, smelting and plant growth, and the full
 * replacements of Plant.Grow and Smelter.Spawn tag their output with protection flags in its ZDO.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalvoTo {
    class ArmorStandPatch {
        [HarmonyPatch(typeof(ArmorStand), "UseItem")]
        public static class ArmorStand_UseItem_Patch {
            public static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item) {
                if (__instance == null)
                    return false;

                // The returned bool decides whether the original UseItem runs, so a failed access
                // check cancels the use.
                return Skyla.CheckAccess(user, __instance.transform.position, Skyla.ActionType.ACTION_USE_ITEMSTAND);
            }
        }
    }

    class CookingStationPatch {
        [HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
        public static class CookingStation_UpdateFuel_Patch {
            public static bool Prefix(CookingStation __instance, ref float dt) {
                if (Skyla.ChimeApplies(__instance.gameObject.transform.position, Skyla.ChimeType.CHIME_COOKING)) {
                    // Shrinking dt before the original runs makes the station burn fuel for half
                    // the elapsed time: with dt of 2 seconds, only 1 second of fuel is used.
                    dt *= PerkConfig.Cooking.c_fuelBurnRateFactor;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        public static class CookingStation_UpdateCooking_Patch {
            public static bool Prefix(CookingStation __instance) {
                // Cooking is skipped until ZNetScene reports the station's area as ready, and it
                // resumes on a later update once it is.
                if (!ZNetScene.instance.IsAreaReady(__instance.transform.position))
                    return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "GetSlot")]
        public static class CookingStation_GetSlot_Patch {
            public static void Postfix(CookingStation __instance, ref string itemName, ref float cookedTime, ref CookingStation.Status status) {
                if (Skyla.ChimeApplies(__instance.gameObject.transform.position, Skyla.ChimeType.CHIME_COOKING)) {
                    CookingStation.ItemConversion itemConversion = __instance.GetItemConversion(itemName);
                    if (itemConversion != null) {
                        // Clamps the reported progress to 110% of the item's cook time: with
                        // m_cookTime 20, any stored value above 22 reads as 22.
                        cookedTime = Math.Min(cookedTime, itemConversion.m_cookTime * 1.1f);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CookingStation), "SetSlot")]
        public static class CookingStation_SetSlot_Patch {
            public static bool Prefix(CookingStation __instance, int slot, ref string itemName, ref float cookedTime, ref CookingStation.Status status) {
                if (Skyla.ChimeApplies(__instance.gameObject.transform.position, Skyla.ChimeType.CHIME_COOKING)) {
                    // currentTime is the progress stored before this write, so the step between it
                    // and the new value can be measured.
                    float currentTime = __instance.m_nview.GetZDO().GetFloat("slot" + slot, 0f);
                    // When this write would change the slot's status to Burnt, the name already
                    // stored for the slot is kept and the status is forced to Done, so the item
                    // stays cooked instead of burning.
                    if (__instance.m_nview.GetZDO().GetInt("slotstatus" + slot, 0) != (int)status && status == CookingStation.Status.Burnt) {
                        itemName = __instance.m_nview.GetZDO().GetString("slot" + slot, "");
                        status = CookingStation.Status.Done;
                    }
                    float duration = cookedTime - currentTime;
                    // Stretches each progress step by 1.25: a move from 10 to 12 is stored as
                    // 12.5, so cooking runs 25% faster.
                    cookedTime = currentTime + duration * 1.25f;
                }
                return true;
            }
        }
    }

    class MineRockPatch {
        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        public static class MineRock_Hit_Patch {
            public static bool Prefix(MineRock __instance, long sender, ref HitData hit) {
                if (__instance == null || hit == null)
                    return false;
                // Hits with no attacker or a non-player attacker are scaled by the share of ward
                // power still missing: at power 0.75 the modifier is 0.25.
                if (hit.GetAttacker() == null || !hit.GetAttacker().IsPlayer()) {
                    float negate = 1.0f - Skyla.FindMaxSkylaPower(__instance.transform.position);
                    // At power 1 or more, negate is not positive, so the original RPC_Hit is
                    // skipped and the hit does nothing.
                    if (negate > 0.0f) {
                        hit.ApplyModifier(negate);
                        return true;
                    }
                    return false;
                } else {
                    // Player hits are never scaled; the access check either lets them through
                    // whole or drops them.
                    return Skyla.CheckAccess(hit.GetAttacker(), __instance.transform.position, Skyla.ActionType.ACTION_DAMAGE);
                }
            }
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        public static class MineRock5_Damage_Patch {
            public static bool Prefix(MineRock5 __instance, long sender, ref HitData hit) {
                if (__instance == null || hit == null)
                    return false;
                // Same rule as for MineRock: non-player hits are scaled by the missing ward power
                // and fully blocked at power 1, and player hits are gated by CheckAccess.
                if (hit.GetAttacker() == null || !hit.GetAttacker().IsPlayer()) {
                    float negate = 1.0f - Skyla.FindMaxSkylaPower(__instance.transform.position);
                    if (negate > 0.0f) {
                        hit.ApplyModifier(negate);
                        return true;
                    }
                    return false;
                } else {
                    return Skyla.CheckAccess(hit.GetAttacker(), __instance.transform.position, Skyla.ActionType.ACTION_DAMAGE);
                }
            }
        }
    }

    class SpawnerPatches {
        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        public static class CreatureSpawner_Spawn_Patch {
            public static bool Prefix(CreatureSpawner __instance) {
                if (__instance == null)
                    return false;
                // Spawning is skipped once the strongest ward at the spawner reaches 0.99 power;
                // at 0.98 it can still spawn.
                return Skyla.FindMaxSkylaPower(__instance.transform.position) < 0.99f;
            }
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        public static class SpawnArea_SpawnOne_Patch {
            public static bool Prefix(SpawnArea __instance) {
                if (__instance == null)
                    return false;
                return Skyla.FindMaxSkylaPower(__instance.transform.position) < 0.99f;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        public static class SpawnSystem_UpdateSpawning_Patch {
            public static bool Prefix(SpawnSystem __instance) {
                if (__instance == null)
                    return false;
                // The check uses the spawn system's own position, so the whole UpdateSpawning pass
                // is skipped when that one point is warded.
                return Skyla.FindMaxSkylaPower(__instance.transform.position) < 0.99f;
            }
        }
    }

    class PlantPatch {
        [HarmonyPatch(typeof(Plant), "Grow")]
        public static class Plant_Grow_Patch {
            public static bool Prefix(Plant __instance) {
                if (__instance == null)
                    return false;

                // An unhealthy plant does not grow; it is destroyed only when m_destroyIfCantGrow
                // is set.
                if (__instance.m_status != Plant.Status.Healthy) {
                    if (__instance.m_destroyIfCantGrow)
                        __instance.Destroy();
                    return false;
                }

                // Random.Range with int bounds excludes the upper bound, so any index from 0 to
                // Length-1 can be chosen.
                GameObject prefab = __instance.m_grownPrefabs[UnityEngine.Random.Range(0, __instance.m_grownPrefabs.Length)];
                Quaternion rotation = Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f);
                GameObject grown = UnityEngine.Object.Instantiate(prefab, __instance.gameObject.transform.position, rotation);
                ZNetView component = grown.GetComponent<ZNetView>();
                float scale = UnityEngine.Random.Range(__instance.m_minScale, __instance.m_maxScale);
                component.SetLocalScale(new Vector3(scale, scale, scale));
                TreeBase treeBase = grown.GetComponent<TreeBase>();
                if (treeBase)
                    treeBase.Grow();
                __instance.m_nview.Destroy();
                __instance.m_growEffect.Create(__instance.gameObject.transform.position, rotation, null, scale);
                Pickable pickable = grown.GetComponent<Pickable>();
                if (pickable != null) {
                    // Every pickable that grows here is tagged as protected in its ZDO, whether or
                    // not a chime covers it.
                    component.GetZDO().Set(Skyla.c_zdoProtectedPickable, true);
                    // The harvest override stores pickable.m_amount + 1, so a crop that normally
                    // gives 3 is set to give 4.
                    if (Skyla.ChimeApplies(__instance.gameObject.transform.position, Skyla.ChimeType.CHIME_FARMING) && UnityEngine.Random.value < PerkConfig.Farming.c_harvestIncreaseProbability) {
                        component.GetZDO().Set(Skyla.c_zdoHarvestOverride, pickable.m_amount + PerkConfig.Farming.c_harvestIncrease);
                    }
                }

                // Always returning false means the original Grow never runs; this method is the
                // whole growth logic.
                return false;
            }
        }

        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        public static class Plant_GetGrowTime_Patch {
            public static void Postfix(Plant __instance, ref float __result) {
                if (Skyla.ChimeApplies(__instance.gameObject.transform.position, Skyla.ChimeType.CHIME_FARMING)) {
                    __result *= PerkConfig.Farming.c_growTimeFactor;
                }
            }
        }
    }

    class TreeBasePatch {
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        public static class TreeBase_Damage_Patch {
            public static bool Prefix(TreeBase __instance, long sender, ref HitData hit) {
                if (__instance == null || hit == null)
                    return false;
                if (hit.GetAttacker() == null || !hit.GetAttacker().IsPlayer()) {
                    // Trees follow the rock rule: non-player damage shrinks with ward power and
                    // stops at power 1, and player damage needs access.
                    float negate = 1.0f - Skyla.FindMaxSkylaPower(__instance.transform.position);
                    if (negate > 0.0f) {
                        hit.ApplyModifier(negate);
                        return true;
                    }
                    return false;
                } else {
                    return Skyla.CheckAccess(hit.GetAttacker(), __instance.transform.position, Skyla.ActionType.ACTION_DAMAGE);
                }
            }
        }
    }

    class TeleportWorldPatch {
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        public static class TeleportWorld_Interact_Patch {
            public static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt) {
                if (__instance == null)
                    return false;

                // Portal use is refused the same way, by skipping Interact when CheckAccess fails.
                return Skyla.CheckAccess(human, __instance.transform.position, Skyla.ActionType.ACTION_USE_PORTAL);
            }
        }
    }

    class SmelterPatch {
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        public static class Smelter_Spawn_Patch {
            public static bool Prefix(Smelter __instance, string ore, int stack) {
                if (__instance == null)
                    return false;

                // An ore with no conversion produces nothing, and because the prefix returns false
                // the original Spawn never runs.
                Smelter.ItemConversion itemConversion = __instance.GetItemConversion(ore);
                if (itemConversion != null) {
                    __instance.m_produceEffects.Create(__instance.gameObject.transform.position, __instance.gameObject.transform.rotation);
                    GameObject product = UnityEngine.Object.Instantiate<GameObject>(itemConversion.m_to.gameObject, __instance.m_outputPoint.position, __instance.m_outputPoint.rotation);
                    // One product object carries the whole stack count.
                    product.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
                    product.GetComponent<ZNetView>().GetZDO().Set(Skyla.c_zdoProtectedItemDrop, true);
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), "SetFuel")]
        public static class Smelter_SetFuel_Patch {
            public static bool Prefix(Smelter __instance, ref float __state) {
                // The prefix records the fuel before the write in __state, which Harmony hands to
                // the postfix of the same call.
                __state = __instance.GetFuel();
                return true;
            }

            public static void Postfix(Smelter __instance, float __state) {
                if (Skyla.ChimeApplies(__instance.transform.position, Skyla.ChimeType.CHIME_INDUSTRY)) {
                    float newFuel = __instance.GetFuel();
                    float extra = newFuel - __state;
                    // Only drops are corrected; refuelling raises fuel and is left as is.
                    if (extra < 0.0f) {
                        float corrected = newFuel - extra * PerkConfig.Industry.c_fuelBurnRateFactor;
                        // This nested SetFuel passes through the patch again, but that write
                        // raises fuel compared with its own __state, so no further correction
                        // happens.
                        __instance.SetFuel(corrected);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), "SetBakeTimer")]
        public static class Smelter_SetBakeTimer_Patch {
            public static bool Prefix(Smelter __instance, ref float __state) {
                __state = __instance.GetBakeTimer();
                return true;
            }

            public static void Postfix(Smelter __instance, float __state) {
                if (Skyla.ChimeApplies(__instance.transform.position, Skyla.ChimeType.CHIME_INDUSTRY)) {
                    float diff = __instance.GetBakeTimer() - __state;
                    if (diff > 0.0f) {
                        // Only forward progress is scaled: a timer moving from 10 to 11 is stored
                        // as 11.2, and moves to a lower value are left untouched.
                        float corrected = __state + diff * PerkConfig.Industry.c_bakeRateFactor;
                        // Set on the ZDO as SetBakeTimer does, so the patch does not scale its own
                        // correction again.
                        __instance.m_nview.GetZDO().Set("bakeTimer", corrected);
                    }
                }
            }
        }
    }

    class SignPatch {
        [HarmonyPatch(typeof(Sign), "Interact")]
        public static class Sign_Interact_Patch {
            public static bool Prefix(Sign __instance, Humanoid character, bool hold, bool alt) {
                if (__instance == null)
                    return false;

                // Sign editing needs ward access; a failed check skips the original Interact.
                return Skyla.CheckAccess(character, __instance.transform.position, Skyla.ActionType.ACTION_USE_SIGN);
            }
        }
    }

    class ItemStandPatch {
        [HarmonyPatch(typeof(ItemStand), "Interact")]
        public static class ItemStand_Interact_Patch {
            public static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt) {
                if (__instance == null)
                    return false;

                // Both item stand entry points check access, so neither interacting nor using an
                // item on a stand gets past the ward.
                return Skyla.CheckAccess(user, __instance.transform.position, Skyla.ActionType.ACTION_USE_ITEMSTAND);
            }
        }

        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        public static class ItemStand_UseItem_Patch {
            public static bool Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item) {
                if (__instance == null)
                    return false;

                return Skyla.CheckAccess(user, __instance.transform.position, Skyla.ActionType.ACTION_USE_ITEMSTAND);
            }
        }
    }
}
