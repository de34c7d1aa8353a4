/*
 * Loads the mod's embedded asset bundle once and feeds its contents into the game's item and
 * network prefab registries. LoadAssets fills the static prefab and recipe arrays from a manifest
 * resource. Both Awake patches call it because either may run first, and the assetsLoaded flag
 * turns the second call into a no-op. The ObjectDB postfix registers item prefabs, recipes and
 * chime types. The ZNetScene prefix adds networked prefabs before the scene's own Awake runs, and
 * its postfix then looks up the three effect prefabs by name.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using CalvoTo.GUI;
using UnityEngine;

namespace CalvoTo {
    public class Assets {
        public static GameObject s_applyBlessingFXPrefab = null;
        public static GameObject s_activateFXPrefab = null;
        public static GameObject s_deactivateFXPrefab = null;

        private static bool assetsLoaded = false;
        public static string s_resourceName = "skyla";
        public static GameObject[] s_prefabs = null;
        public static Recipe[] s_recipes = null;
        private static string s_applyBlessingFX = "vfx_skyla_applyblessing";
        private static string s_activateFX = "sfx_skyla_activate";
        private static string s_deactivateFX = "sfx_skyla_deactivate";

        /// <summary>
        /// Single throws unless exactly one manifest resource name ends with the given filename, so
        /// either zero or two matching resources fail here.
        /// </summary>
        private static AssetBundle GetAssetBundleFromResources(string filename) {
            var execAssembly = Assembly.GetExecutingAssembly();
            var resourceName = execAssembly.GetManifestResourceNames()
                .Single(str => str.EndsWith(filename));

            return AssetBundle.LoadFromStream(execAssembly.GetManifestResourceStream(resourceName));
        }

        public static void LoadAssets() {
            if (assetsLoaded)
                return;

            AssetBundle bundle = GetAssetBundleFromResources(s_resourceName);
            // The flag is set only on success, so a failed load returns early and is tried again
            // on the next call.
            if (bundle == null) {
                Debug.Log("Failed to load AssetBundle " + s_resourceName);
                return;
            }

            s_prefabs = bundle.LoadAllAssets<GameObject>();
            s_recipes = bundle.LoadAllAssets<Recipe>();
            Debug.Log($"Loaded {s_prefabs.Count()} prefabs and {s_recipes.Count()} recipes from assetBundle {s_resourceName}");
            // Unload(false) releases the bundle but keeps the prefabs and recipes already loaded
            // from it.
            bundle.Unload(false);
            SkylaGUI.Init();
            assetsLoaded = true;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public class ObjectDB_Awake_Patch {
            public static void Postfix(ObjectDB __instance) {
                Assets.LoadAssets();
                foreach (var prefab in Assets.s_prefabs) {
                    ItemDrop item = prefab.GetComponent<ItemDrop>();
                    if (item == null)
                        continue;
                    __instance.m_items.Add(prefab);
                    __instance.m_itemByHash.Add(prefab.name.GetStableHashCode(), prefab);

                    if (PerkConfig.s_chimeMap.ContainsKey(item.m_itemData.m_shared.m_name)) {
                        Chime.AddChime(prefab);
                        var type = PerkConfig.s_chimeMap[item.m_itemData.m_shared.m_name];
                        // Only the first prefab seen for a chime type is stored here; later
                        // prefabs mapped to the same type still become chimes but are not kept in
                        // this map.
                        if (!PerkConfig.s_chimePrefabMap.ContainsKey(type))
                            PerkConfig.s_chimePrefabMap.Add(type, prefab);
                    }
                }

                foreach (var recipe in Assets.s_recipes)
                    __instance.m_recipes.Add(recipe);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch {
            public static bool Prefix(ZNetScene __instance) {
                Assets.LoadAssets();
                foreach (var prefab in Assets.s_prefabs) {
                    if (prefab.GetComponent<ZNetView>() != null)
                        __instance.m_prefabs.Add(prefab);
                }
                return true;
            }

            public static void Postfix(ZNetScene __instance) {
                s_applyBlessingFXPrefab = __instance.GetPrefab(s_applyBlessingFX);
                s_activateFXPrefab = __instance.GetPrefab(s_activateFX);
                s_deactivateFXPrefab = __instance.GetPrefab(s_deactivateFX);
            }
        }
    }
}
